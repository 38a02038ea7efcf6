// Stand-in for UnityEngine.AnimationCurve: a curve of keys evaluated as cubic Hermite segments (clamped at the ends).
namespace UnityEngine
{
    [System.Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys = new Keyframe[0];
        public AnimationCurve(params Keyframe[] keys) { this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone(); System.Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time)); }
        public int length => keys.Length;
        public Keyframe this[int index] => keys[index];
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        /// <summary>
        /// A key at a time already used is added as a duplicate here and its index returned, where
        /// Unity refuses it and returns -1.
        /// </summary>
        public int AddKey(Keyframe key)
        {
            var list = new System.Collections.Generic.List<Keyframe>(keys) { key };
            list.Sort((a, b) => a.time.CompareTo(b.time));
            keys = list.ToArray();
            return list.IndexOf(key);
        }
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            if (time >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
            int i = 0;
            while (keys[i + 1].time < time) i++;
            Keyframe a = keys[i], b = keys[i + 1];
            float dt = b.time - a.time, t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
    }
}
