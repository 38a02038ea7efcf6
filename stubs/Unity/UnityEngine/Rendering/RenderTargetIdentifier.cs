// Stand-in for UnityEngine.Rendering.RenderTargetIdentifier: a render target.
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Both conversions drop their source, unlike Unity.
    /// </summary>
    public struct RenderTargetIdentifier
    {
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier();
        public static implicit operator RenderTargetIdentifier(RenderGraphModule.TextureHandle handle) => new RenderTargetIdentifier();
    }
}
