// Stand-in for UnityEngine.LODGroup: levels of detail of an object (kept; all drawn by no one).
namespace UnityEngine
{
    public class LODGroup : Component
    {
        LOD[] m_Lods = new LOD[0];
        public float size { get; set; } = 1f;
        public void SetLODs(LOD[] lods) => m_Lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
    }
}
