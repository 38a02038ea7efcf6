// Stand-in for UnityEngine.QualitySettings: quality settings, kept (one level, "Default").
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;
        public static string[] names => new[] { "Default" };
        public static int GetQualityLevel() => 0;
    }
}
