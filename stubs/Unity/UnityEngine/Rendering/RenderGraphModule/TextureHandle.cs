// Stand-in for UnityEngine.Rendering.RenderGraphModule.TextureHandle: a render graph texture handle (of no texture here).
namespace UnityEngine.Rendering.RenderGraphModule
{
    public struct TextureHandle
    {
        internal int m_Id;
        public static TextureHandle nullHandle => new TextureHandle();
        public bool IsValid() => m_Id != 0;
        public static explicit operator RTHandle(TextureHandle handle) => new RTHandle();
    }
}
