// Stand-in for UnityEngine.GradientColorKey: a color key of a gradient.
namespace UnityEngine
{
    [System.Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
}
