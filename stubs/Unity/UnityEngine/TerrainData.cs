// Stand-in for UnityEngine.TerrainData: a terrain's data (there is no terrain here: kept as a reference).
namespace UnityEngine
{
    public sealed class TerrainData : Object
    {
    }
}
