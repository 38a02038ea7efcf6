// Stand-in for UnityEngine.AudioLowPassFilter: an audio filter (settings kept; the stand-in device outputs nothing).
namespace UnityEngine
{
    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
