// Stand-in for UnityEngine.AudioClip: an audio clip holding real samples.
namespace UnityEngine
{
    public class AudioClip : Object
    {
    }
}
