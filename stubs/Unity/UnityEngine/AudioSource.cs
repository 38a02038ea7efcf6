// Stand-in for UnityEngine.AudioSource: an audio source: its state kept; the stand-in device plays nothing.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
    }
}
