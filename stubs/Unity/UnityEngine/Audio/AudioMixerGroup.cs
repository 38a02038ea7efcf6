// Stand-in for UnityEngine.Audio.AudioMixerGroup: an audio mixer group (kept).
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
