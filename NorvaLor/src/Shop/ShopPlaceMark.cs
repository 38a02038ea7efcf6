using UnityEngine;

namespace NorvaLor.Shop
{
    /// <summary>A marked place in the shop, for the checks' map: its id, centre and size in world
    /// metres, and whether something stands in it.</summary>
    [System.Serializable]
    public struct ShopPlaceMark
    {
        public string id;
        public Vector3 centre, size;
        public bool filled;
    }
}
