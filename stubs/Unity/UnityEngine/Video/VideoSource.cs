// Stand-in for UnityEngine.Video.VideoSource: where a video comes from.
namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
}
