// Stand-in for UnityEngine.Video.VideoPlayer: a video player (plays nothing).
using UnityEngine;

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
    }
}
