/*
 * Holds authored polylines and bonk points that RailMotor.Awake collects from every GrindWorld,
 * taken in name order. The editor gizmo draws snow lines cyan, all other surfaces yellow, and
 * bonks as magenta spheres.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor
{
    // A world holds several GrindLines plus bonk points, and draws them as gizmos.
    public class GrindWorld : MonoBehaviour
    {
        public List<GrindLine> lines = new List<GrindLine>();
        public List<BonkPoint> bonks = new List<BonkPoint>();

        private void OnDrawGizmos()
        {
            // A null line list returns before the bonk spheres are drawn.
            if (lines == null) return;
            foreach (GrindLine l in lines)
            {
                if (l == null || l.points == null) continue;
                Gizmos.color = l.surface == GrindSurface.Snow ? Color.cyan : Color.yellow;
                // Draws Length - 1 segments, so a one-point line draws nothing.
                for (int i = 0; i + 1 < l.points.Length; i++)
                    Gizmos.DrawLine(l.points[i], l.points[i + 1]);
            }
            if (bonks == null) return;
            Gizmos.color = Color.magenta;
            foreach (BonkPoint b in bonks)
                if (b != null) Gizmos.DrawWireSphere(b.point, 0.2f);
        }
    }
}
