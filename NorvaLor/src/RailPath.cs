/*
 * Feeds a straight two-point Metal line into RailMotor.Awake, which sorts rails by railId and
 * converts only those with both transforms set.
 */
using UnityEngine;

namespace NorvaLor
{
    // One rail segment, authored as two point transforms in the scene.
    // ToLine() produces the GrindLine the runtime consumes.
    public class RailPath : MonoBehaviour
    {
        public int railId;
        public Transform start;
        public Transform end;
        public float captureRadius = 0.6f;

        public Vector3 Start => start.position;
        public Vector3 End => end.position;
        /// <summary>
        /// Read live from the transforms; coincident points give a zero direction, so PointAt
        /// returns Start for any s.
        /// </summary>
        public Vector3 Direction => (End - Start).normalized;
        public float Length => Vector3.Distance(Start, End);
        /// <summary>
        /// s is metres from Start and is not clamped, so values past Length extrapolate beyond End.
        /// </summary>
        public Vector3 PointAt(float s) => Start + Direction * s;

        public GrindLine ToLine() => new GrindLine(railId, "rail", GrindSurface.Metal, null,
            new[] { Start, End }, captureRadius);

        private void OnDrawGizmos()
        {
            if (start == null || end == null) return;
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(Start, End);
            // The spheres show the capture radius at each end.
            Gizmos.DrawWireSphere(Start, captureRadius);
            Gizmos.DrawWireSphere(End, captureRadius);
        }
    }
}
