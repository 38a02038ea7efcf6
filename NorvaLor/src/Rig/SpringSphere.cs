using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// A sphere the spring chains are pushed out of, relative to the chains' sim origin. A sphere
    /// marked always pushes even a tip whose rest position already lies inside it.
    /// </summary>
    public struct SpringSphere
    {
        public Vector3 center;
        public float radius;
        public bool always;
    }
}
