// Stand-in for UnityEngine.Rendering.RenderGraphModule.AccessFlags: how a pass uses a texture.
namespace UnityEngine.Rendering.RenderGraphModule
{
    public enum AccessFlags { None = 0, Read = 1, Write = 2, ReadWrite = 3, Discard = 4, WriteAll = 6 }
}
