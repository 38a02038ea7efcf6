/*
 * Gathers the bail's settings in one serializable object that a component can expose in the
 * inspector. BailWorld reads its snow friction from the shared Default, and BailSnow reads the
 * snow-hit fields from each ragdoll's tuning to size its bursts.
 */
using System;
using UnityEngine;

namespace NorvaLor.Bails
{
    /// <summary>
    /// Every number the bail uses, together in one object edited in the inspector.
    /// </summary>
    [Serializable]
    public sealed class BailTuning
    {
        /// <summary>
        /// Shared instance holding the field defaults; BailWorld builds its snow material from this
        /// one, not from any per-ragdoll tuning.
        /// </summary>
        public static readonly BailTuning Default = new BailTuning();

        [Header("World")]
        public float copyRadius = 40f;
        public int substeps = 4;
        /// <summary>
        /// BailWorld uses this as dynamic friction and this plus 0.1 as static friction.
        /// </summary>
        public float snowFriction = 0.45f;   // static 0.55
        public float boardFriction = 0.08f;

        [Header("Body")]
        public float massHips = 11f;
        [Header("Body")]
        public float massBelly = 10f;
        [Header("Body")]
        public float massChest = 14f;
        [Header("Body")]
        public float massHead = 5f;
        [Header("Body")]
        public float massUpperArm = 2.4f;
        [Header("Body")]
        public float massForearm = 1.8f;
        [Header("Body")]
        public float massThigh = 8.5f;
        [Header("Body")]
        public float massShin = 5f;
        [Header("Body")]
        public float massBoard = 3.2f;

        // Capsule radii, metres.
        public float rHips = 0.12f;
        public float rBelly = 0.12f;
        public float rChest = 0.13f;
        public float rHead = 0.11f;
        public float rUpperArm = 0.055f;
        public float rForearm = 0.048f;
        public float rThigh = 0.08f;
        public float rShin = 0.062f;

        // Cone limits, degrees.
        public float spineTwist = 22f, spineSwing = 30f;
        public float chestTwist = 18f, chestSwing = 25f;
        public float neckTwist = 55f, neckSwing = 45f;
        public float shoulderTwist = 60f, shoulderSwing = 85f;
        public float hipTwist = 25f, hipSwing = 65f;
        public float kneeBend = 150f;
        public float elbowBend = 145f;
        public float ankleSwing = 18f;

        // Drive.
        public float jointDamper = 3f;
        public float tone = 120f;
        public float toneFade = 0.35f;
        public int iterations = 16;
        public int velocityIterations = 6;

        [Header("The bail")]
        public float edgeBite = 0.35f;
        public float tumblePerSpeed = 0.35f;
        public float tumbleMax = 9f;
        public float bindingBreak = 7000f;
        public float bindingBreakRear = 5500f;
        public float bindingArm = 0.15f;

        [Header("Safety")]
        public float speedHeadroom = 2.5f;
        [Header("Safety")]
        public float riseMax = 4f;
        public float depenetration = 1.5f;
        public float leash = 4.5f;
        public float leashDrag = 1.6f;
        public float floor = 12f;

        [Header("Settle and rest")]
        public float settleSpeed = 0.3f;
        [Header("Settle and rest")]
        public float settleHold = 0.45f;
        [Header("Settle and rest")]
        public float settleMax = 4.5f;
        public float restEase = 0.7f;
        public float restDamping = 9f;
        public float restAngularDamping = 12f;
        public float restFriction = 1.4f;
        public float restDampingGrowth = 4f;
        public float restSpeed = 0.015f;
        public float restTurn = 0.06f;
        public float restMax = 2.5f;
        public float breath = 1.3f;
        public float breathIn = 1.2f;
        public float breathPeriodFirst = 1.9f;
        public float breathPeriod = 3.1f;

        [Header("Snow")]
        public float snowHitMin = 1.6f;
        [Header("Snow")]
        public float snowHitFull = 9f;
        /// <summary>
        /// Upper ends of BailSnow's interpolation, which starts at 4 flakes and 1 puff.
        /// </summary>
        public int snowFlakesMax = 40;
        public int snowPuffsMax = 6;
    }
}
