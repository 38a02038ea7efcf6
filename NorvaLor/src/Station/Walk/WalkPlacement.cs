using System;
using System.Globalization;

namespace NorvaLor.Station.Walk
{
    /// <summary>
    /// Where the mounted crowd rests, as one of a fixed set of slots: a side, a distance and a lift.
    /// The first <see cref="RegularDistances"/> distances and <see cref="RegularLifts"/> lifts are the
    /// regular placements; anything past them is an emergency one.
    /// </summary>
    public struct WalkPlacement : IEquatable<WalkPlacement>
    {
        /// <summary>
        /// Any side other than 0 reads as left.
        /// </summary>
        public int side;          // 0: right, 1: left
        public int dist;          // index into Distances
        /// <summary>
        /// Regular slots are dist 0 to 2 (down to 59% of the distance) and lift 0 to 3 (up to 45
        /// cm). Dist 3 or 4, or lift 4, makes an emergency placement.
        /// </summary>
        public int lift;          // index into Lifts

        /// <summary>Distance fractions of <see cref="WalkTuning.Distance"/>.</summary>
        public static readonly float[] Distances = { 1f, 0.78f, 0.59f, 0.41f, 0.30f };
        /// <summary>Lifts above the hip line, cm.</summary>
        public static readonly float[] Lifts = { 0f, 15f, 30f, 45f, 60f };

        /// <summary>The steepest pitch a placement may ask for, degrees.</summary>
        public const float MaxPitch = 65f;

        /// <summary>True in either slot past the regular set.</summary>
        public bool Emergency { get { return dist >= RegularDistances || lift >= RegularLifts; } }

        /// <summary>The slot counts that define a regular placement.</summary>
        public const int RegularDistances = 3, RegularLifts = 4;
        /// <summary>1 for side 0, -1 otherwise.</summary>
        public float SideSign { get { return side == 0 ? 1f : -1f; } }

        public bool Equals(WalkPlacement o) { return side == o.side && dist == o.dist && lift == o.lift; }
        public override string ToString()
        {
            // dist and lift index the arrays directly, so both must stay in 0 to 4. Right side,
            // dist 2, lift 2 at a 2.7 m Distance reads "right 1.6 m +30".
            return (side == 0 ? "right" : "left") + " " + (Distances[dist] * WalkTuning.Distance).ToString("0.0", CultureInfo.InvariantCulture) + " m +" + Lifts[lift].ToString("0");

        }
    }
}
