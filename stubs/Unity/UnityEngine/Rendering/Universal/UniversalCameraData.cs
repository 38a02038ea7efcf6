// Stand-in for UnityEngine.Rendering.Universal.UniversalCameraData: the frame's camera.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalCameraData : ContextItem
    {
        public Camera camera { get; set; }
        public RenderTextureDescriptor cameraTargetDescriptor { get; set; }
        /// <summary>
        /// Clears nothing in this stub, unlike URP.
        /// </summary>
        public override void Reset() { }
    }
}
