/*
 * Serializable tuning values for trick scoring: point amounts, hold and duration limits, bonk
 * geometry and combo rules. TrickTracker builds one instance, hands that same object to its
 * ComboScorer and TrickComposer and assigns it to the rider, so all three read shared values
 * rather than separate copies.
 */
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// The attribute lets Unity serialize this plain class as part of the component that holds it,
    /// such as TrickTracker's tricks field, so its values can be set in the inspector.
    /// </summary>
    [System.Serializable]
    public class TrickTuning
    {
        [Header("Spins")]
        public int spinPer180 = 100;
        [Header("Grabs")]
        public int grab = 100;
        public int grabPerSecond = 100;
        public float grabMaxHold = 1.5f;
        public float grabMinHold = 0.2f;
        [Tooltip("Spun while grabbed for at least this share of the flight: the spin's points again by grabSpinBonus.")]
        public float grabSpinShare = 0.5f;
        public float grabSpinBonus = 0.5f;
        [Header("Rails")]
        public int railBase = 100;
        public int railPerSecond = 100;
        public float railMinDuration = 0.15f;
        public float railMaxDuration = 3f;
        public int slideAcross = 25;
        public int slidePress = 50;
        public int slideNoseTail = 75;
        public int railSpinPer90 = 50;
        [Header("Butters")]
        public int butterPerSecond = 75;
        public float butterNoseScale = 1.25f;
        public int butterSpinPer180 = 100;
        public float butterMinDuration = 0.4f;
        public float butterMaxDuration = 3f;
        [Header("Bonks and spots")]
        [Tooltip("Bonks on (Docs/JIB_SPEC.md §3). Off: small things are plain obstacles again (a touch above crashSpeed is a crash).")]
        public bool bonks = true;
        public int bonk = 75;
        [Tooltip("The first slide or bonk on each kind of object in a run (kerb, car, ledge, ...; rails not counted).")]
        public int newSpot = 50;
        [Tooltip("m: the board's path this close to a bonk point, at its height or above, bonks.")]
        public float bonkReach = 0.45f;
        [Tooltip("m: how far under the bonk point the board may pass and still bonk (\"about its height\").")]
        public float bonkBelow = 0.15f;
        [Tooltip("m/s: the kick upward a bonk gives (on top of any rise).")]
        public float bonkKick = 1.5f;
        [Header("Combo")]
        public int linkBonus = 50;
        [Tooltip("A butter started this soon after a landing links to the flight's trick (rail into a butter, butter to butter).")]
        public float linkWindow = 0.6f;
        public int cleanLandingBonus = 50;
        public float graceTime = 1.5f;
        public int maxMultiplier = 5;
        public float[] repeatScale = { 1f, 0.5f, 0.25f, 0.1f };
    }
}
