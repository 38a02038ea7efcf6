// Stand-in for UnityEngine.TerrainCollider: a terrain collider (there is no terrain here: it has no shape).
namespace UnityEngine
{
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
    }
}
