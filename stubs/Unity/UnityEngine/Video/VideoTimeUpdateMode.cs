// Stand-in for UnityEngine.Video.VideoTimeUpdateMode: which clock a video follows.
namespace UnityEngine.Video
{
    public enum VideoTimeUpdateMode { DSPTime = 0, GameTime = 1, UnscaledGameTime = 2 }
}
