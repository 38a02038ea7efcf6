// Stand-in for UnityEngine.Rendering.RTHandle: a render texture handle.
namespace UnityEngine.Rendering
{
    public class RTHandle
    {
        public RenderTexture rt { get; internal set; }
        public string name => rt != null ? rt.name : "";
        public static implicit operator RenderTargetIdentifier(RTHandle handle) => new RenderTargetIdentifier();
    }
}
