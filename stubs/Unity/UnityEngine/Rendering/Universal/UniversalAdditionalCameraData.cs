// Stand-in for UnityEngine.Rendering.Universal.UniversalAdditionalCameraData: URP settings of a camera, kept (nothing is rendered).
namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraOverrideOption requiresColorOption { get; set; }
        public CameraOverrideOption requiresDepthOption { get; set; }
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
        public ScriptableRenderer scriptableRenderer { get; } = new ScriptableRenderer();
    }
}
