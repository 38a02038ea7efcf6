// Stand-in for UnityEngine.Rendering.RenderPipeline: render requests (none are supported here: Camera.Render is used).
namespace UnityEngine.Rendering
{
    public abstract class RenderPipeline
    {
        public class StandardRequest
        {
            public RenderTexture destination;
            public int mipLevel;
            public CubemapFace face = CubemapFace.Unknown;
            public int slice;
        }

        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => false;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
}
