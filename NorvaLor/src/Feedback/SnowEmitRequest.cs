using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>One particle the spray model asks for: which system, why, and its start values.</summary>
    public struct SnowEmitRequest
    {
        public SprayEmitter emitter;
        public SprayKind kind;
        public Vector3 position;
        public Vector3 velocity;
        public float size;
        public float life;
        public float alpha;
    }
}
