// Stand-in for UnityEngine.Keyframe: a key of an animation curve.
namespace UnityEngine
{
    [System.Serializable]
    public struct Keyframe
    {
        /// <summary>
        /// Lacks Unity's tangent weights and weightedMode.
        /// </summary>
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
}
