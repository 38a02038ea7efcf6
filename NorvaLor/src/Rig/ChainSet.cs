using System;
using System.Globalization;
using UnityEngine;

namespace NorvaLor.Rig
{
    // One decoded limit "int". uPos/uNeg/vPos/vNeg are angles in degrees,
    // clamped to 0.25-89.
    [Serializable]
    public struct GarmentLimits
    {
        public float uPos, uNeg, vPos, vNeg;  // NaN where the asset has left the value JSON null

        public GarmentLimits(float uPos, float uNeg, float vPos, float vNeg)
        { this.uPos = uPos; this.uNeg = uNeg; this.vPos = vPos; this.vNeg = vNeg; }

        /// <summary>
        /// The clamp range is 0.25 to 89 degrees: 120 becomes 89, and 0 or any negative becomes
        /// 0.25.
        /// </summary>
        const float SumMin = 0.25f, SumMax = 89f, AbsentFallback = 60f;

        // NaN is the asset absent, so it gets the fallback, never
        // the 0.25 degree ceiling.
        public static float Effective(float deg)
        { return float.IsNaN(deg) ? AbsentFallback : Mathf.Clamp(deg, SumMin, SumMax); }

        public override string ToString()
        { return string.Format(CultureInfo.InvariantCulture, "u+{0} u-{1} v+{2} v-{3}", F(uPos), F(uNeg), F(vPos), F(vNeg)); }

        /// <summary>
        /// Invariant culture keeps '.' as the separator in any locale. At most two decimals are
        /// kept, so 12.3456 prints as 12.35.
        /// </summary>
        static string F(float x) { return float.IsNaN(x) ? "null" : x.ToString("0.##", CultureInfo.InvariantCulture); }
    }

    // One chain of the .data.
    public sealed class GarmentChainDef
    {
        public string name = "";
        public GarmentKind kind;
        public string chain = "";
        public string parent = "";
        /// <summary>
        /// On a new definition these arrays start empty, not null.
        /// </summary>
        public string[] bones = new string[0];
        public string garment = "";
        public GarmentLimits[] limits = new GarmentLimits[0];
        public float travelPos = 0.06f, travelNeg = 0.03f;
        public UnityEngine.Vector3 u, v, axis, restDir;
        public float[] area = new float[0], mass = new float[0], width = new float[0], length = new float[0];
        /// <summary>
        /// This starts as NaN until it is set.
        /// </summary>
        public float reachAtLimit = float.NaN;   // metres
        public string mappingNote = "";
    }
}
