// Stand-in for UnityEngine.TrailRenderer: a trail (kept, drawn by no one).
namespace UnityEngine
{
    public class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        public void Clear() { }
    }
}
