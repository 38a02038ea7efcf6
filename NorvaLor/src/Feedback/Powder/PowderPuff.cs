using UnityEngine;

namespace NorvaLor.Feedback.Powder
{
    /// <summary>One powder puff the model asks for: where, how fast, how big, how long, how dense, turned how far (degrees).</summary>
    public struct PowderPuff
    {
        public Vector3 position;
        public Vector3 velocity;
        public float size;
        public float life;
        public float alpha;
        public float rotation;
    }
}
