using UnityEngine;

namespace NorvaLor.Shop
{
    /// <summary>One of the shop's camera shots: its kind, whether it turns with the close-up facing,
    /// the eye and aim offsets from the stand (before that turn), and the lens.</summary>
    [System.Serializable]
    public struct ShopShot
    {
        public ShopShotKind kind;
        public bool close;
        public Vector3 eyeLocal, aimLocal;
        public float fieldOfView, focus, room;
    }
}
