// Stand-in for UnityEngine.Rendering.Universal.UniversalAdditionalCameraData: URP settings of a camera, kept.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        /// <summary>
        /// These are kept apart from the two option properties below, while URP derives these flags
        /// from those options and sets them.
        /// </summary>
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
        public AntialiasingMode antialiasing { get; set; }
    public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
    public bool dithering { get; set; }
    public bool stopNaN { get; set; }
    public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    public LayerMask volumeLayerMask { get; set; } = 1;
        public ScriptableRenderer scriptableRenderer { get; } = new ScriptableRenderer();
    }
}
