// Stand-in for UnityEngine.Video.VideoAspectRatio: how a video fits.
namespace UnityEngine.Video
{
    public enum VideoAspectRatio { NoScaling = 0, FitVertically = 1, FitHorizontally = 2, FitInside = 3, FitOutside = 4, Stretch = 5 }
}
