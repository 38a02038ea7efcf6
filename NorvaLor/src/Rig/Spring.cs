using System;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// Tuning values for a simulated spring chain.
    /// </summary>
    [Serializable]
    public struct SpringParams
    {
        public float stiffness;
        public float drag;
        public float gravity;
        public float radius;
        public float windScale;
        public float windDiameter;
        public float windMass;
        /// <summary>Lift limit in degrees.</summary>
        public float liftLimit;
        /// <summary>Swing limit in degrees.</summary>
        public float swingLimit;
        public float rootStiffness;
        public float rootWindCut;
        public float tipDrag;
        public bool capAboveRoot;
        public bool carryPull;

        /// <summary>From stiffness, drag, gravity and radius, with default wind values and limits.</summary>
        public SpringParams(float stiffness, float drag, float gravity, float radius = 0f)
        {
            // A struct constructor must assign every field, so a new field has to be set in both
            // constructors.
            liftLimit = 90f; swingLimit = rootStiffness = rootWindCut = tipDrag = 0f;
            capAboveRoot = carryPull = false;
            this.stiffness = stiffness; this.drag = drag; this.gravity = gravity; this.radius = radius;
            windScale = 1f; windDiameter = 0.012f; windMass = 0.036f;
        }

        public SpringParams(float stiffness, float drag, float gravity, float radius,
            float windScale, float windDiameter, float windMass)
        {
            this.stiffness = stiffness; this.drag = drag; this.gravity = gravity; this.radius = radius;
            this.windScale = windScale; this.windDiameter = windDiameter; this.windMass = windMass;
            liftLimit = 90f; swingLimit = rootStiffness = rootWindCut = tipDrag = 0f;
            capAboveRoot = carryPull = false;
        }
    }

    /// <summary>Wind input for a chain.</summary>
    public struct SpringWind
    {
        public Vector3 relativeWind;
        public Vector3 rootVelocity;
        public float scale;

        /// <summary>
        /// Defaults to false, so default(SpringWind) is inactive. Make always sets it to true.
        /// </summary>
        public bool active;

        public static SpringWind Make(Vector3 relativeWind, Vector3 rootVelocity, float scale)
        {
            return new SpringWind { active = true, relativeWind = relativeWind, rootVelocity = rootVelocity, scale = scale };
        }
    }

    /// <summary>
    /// A live chain: per-joint positions, previous positions, rest positions and segment lengths.
    /// </summary>
    public sealed class SpringChainState
    {
        public readonly int count;
        public readonly Vector3[] pos, prev, rest;
        public readonly float[] length;

        public Vector3 anchor, anchorPrev;
        public SpringParams param;

        /// <summary>
        /// Per-joint arrays, all sized to count in the constructor.
        /// </summary>
        internal readonly float[] gDamp, gPull, gWind;
        internal float gSinSwing;
        internal SpringParams gP;
        // Sentinels, not limits: a new state reads as not yet computed.
        internal float gH = -1f, gCosSwing = -2f;

        /// <summary>
        /// A count of 0 gives empty arrays. A negative count throws when the arrays are allocated.
        /// </summary>
        public SpringChainState(int count)
        {
            this.count = count;
            pos = new Vector3[count];
            prev = new Vector3[count];
            rest = new Vector3[count];
            length = new float[count];
            gDamp = new float[count];
            gPull = new float[count];
            gWind = new float[count];
        }
    }
}
