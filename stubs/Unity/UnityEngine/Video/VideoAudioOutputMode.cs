// Stand-in for UnityEngine.Video.VideoAudioOutputMode: where video sound goes.
namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
}
