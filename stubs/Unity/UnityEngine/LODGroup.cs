// Stand-in for UnityEngine.LODGroup: levels of detail, kept (the renderer that would pick among them is not rebuilt).
namespace UnityEngine
{
    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];

        float size = 1f;

        public void SetLODs(LOD[] lods) => this.lods = (LOD[])lods.Clone();
        public void RecalculateBounds()
        {
            var b = new Bounds();
            bool any = false;
            foreach (LOD l in lods)
                foreach (Renderer r in l.renderers ?? new Renderer[0])
                    if (r != null) { if (any) b.Encapsulate(r.bounds); else b = r.bounds; any = true; }
            if (any) size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        }
    }
}
