using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Rig
{
    [Serializable]
    public class GarmentPresetRow
    {
        /// <summary>
        /// Compared exactly with the lower-case kind strings of the shipped presets.
        /// </summary>
        public string kind = "";  // hang / panel / bell / hood / lift
        public string chain = "";  // empty: all chains of the kind
        // NaN lanes are not read, everything else replaces the shipped
        // value of the kind.
        public float stiffness = float.NaN, drag = float.NaN, gravity = float.NaN;
        public float airHold = float.NaN, airScale = float.NaN, gust = float.NaN;
        public float tipStiffness = float.NaN, tipDrag = float.NaN;
        public float localPull = float.NaN, suction = float.NaN;
        public float travelScale = float.NaN;  // both directions, 0.1 to 1.5
        // NaN: travelScale covers both.
        public float travelScaleNeg = float.NaN;
        public float holdFrame   = float.NaN;
        public float pullCap     = float.NaN;
        public float airFall     = float.NaN;
        public float rootInertia = float.NaN;
        public float bodyCarry   = float.NaN;
        public float loadLag     = float.NaN;
        public float rollOver    = float.NaN;
        public float tipCap      = float.NaN;
        // limit overrides in degrees, 4 per bone (u+, u-, v+, v-).
        public float[] limits    = new float[0];
    }

    [Serializable]
    public class GarmentPresetFile
    {
        public List<GarmentPresetRow> presets = new List<GarmentPresetRow>();
        // hood stratum of the file: not read; the fields stay for files that still
        // contain the stratum.
        public float hoodStiffness = float.NaN, hoodDrag = float.NaN, hoodGravity = float.NaN;
        public float hoodHoldFrame = float.NaN;
    }

    public sealed class GarmentChainState
    {
        public GarmentKind kind;
        public int index;

        public Vector3 uLocal;
        public Vector3 vLocal;

        public float[] limUPos;
        public float[] limUNeg;
        public float[] limVPos;
        public float[] limVNeg;

        /// <summary>
        /// Defaults used until chain values are set, with less travel downward than upward.
        /// </summary>
        public float travelPos = 0.06f;
        public float travelNeg = 0.03f;

        public float[] rho;
        public float[] airK;
        public Vector3[] target;
        public Vector3[] restPrev;
        public Vector3[] restPrev2;
        public Vector3 loadLP;
        public Vector3 axisLocal;
        public float offset, offsetRho;
        public float maxRho;
        public int maxRhoBone;

        /// <summary>
        /// Effective travel is the chain's travel times the clamped scale, e.g. 0.06 × 1.5 = 0.09.
        /// </summary>
        public float TravelPosEff => travelPos * preset.TravelScalePos;
        public float TravelNegEff => travelNeg * preset.TravelScaleNeg;

        public GarmentPreset preset = new GarmentPreset();

        /// <summary>
        /// The per-bone arrays are sized here, so bone indices must stay below bones.
        /// </summary>
        public GarmentChainState(int bones)
        {
            limUPos = new float[bones]; limUNeg = new float[bones];
            limVPos = new float[bones]; limVNeg = new float[bones];
            rho = new float[bones];
            airK = new float[bones];
            target = new Vector3[bones];
        }

        // Angle ranges in degrees to the effective work copy in radians.
        public void SetLimits(int bone, GarmentLimits l)
        {
            // The lanes are stored in radians, e.g. an effective 30 degrees becomes about 0.524.
            limUPos[bone] = GarmentLimits.Effective(l.uPos) * Mathf.Deg2Rad;
            limUNeg[bone] = GarmentLimits.Effective(l.uNeg) * Mathf.Deg2Rad;
            limVPos[bone] = GarmentLimits.Effective(l.vPos) * Mathf.Deg2Rad;
            limVNeg[bone] = GarmentLimits.Effective(l.vNeg) * Mathf.Deg2Rad;
        }
    }
}
