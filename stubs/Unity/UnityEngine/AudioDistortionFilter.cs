// Stand-in for UnityEngine.AudioDistortionFilter: an audio filter (settings kept; the stand-in device outputs nothing).
namespace UnityEngine
{
    public class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }
}
