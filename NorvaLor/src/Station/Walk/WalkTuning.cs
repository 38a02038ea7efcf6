using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Station.Walk
{
    /// <summary>
    /// The walk's tuning, in its own readable form: one class, its fields' names saying what they are,
    /// and every field's meaning and range in its own hint.  <see cref="WalkTuningSection"/> exposes it
    /// in a running game.
    /// </summary>
    [System.Serializable]
    public sealed class WalkTuningValues
    {
        /// <summary>
        /// These defaults match the Default constants in WalkTuning; change both together.
        /// </summary>
        public float walkPace = 1.4f;
        public float quickPace = 2.8f;
        public float cameraDistance = 2.7f;
        public float cameraHeight = 1.5f;
        public float cameraPitch = 13f;
        public float stickTurn = 150f;
        public float mouseTurn = 0.12f;
        public float armClearance = 0.13f;
    }

    /// <summary>
    /// The walk's shipped default values and the live, clamped values, under the same names a running
    /// game exposes its tuning by (<see cref="WalkTuningSection"/>).  Fields are read each time rather
    /// than cached, so the running game picks up changed values immediately.
    /// </summary>
    public static class WalkTuning
    {
        /// <summary>Each field's range and meaning, under the names a user reads them by to choose.</summary>
        public static readonly Dictionary<string, TuningHint> Hints = new Dictionary<string, TuningHint>
        {
            { "walkPace",       new TuningHint("Walking pace", "m/s", 0.6f, 2.2f) },
            { "quickPace",      new TuningHint("Quick pace", "m/s", 1.8f, 4f) },
            { "cameraDistance", new TuningHint("Camera distance", "m", 1.6f, 4f) },
            { "cameraHeight",   new TuningHint("Camera height over the shoulder", "m", 1.2f, 2f) },
            { "cameraPitch",    new TuningHint("Camera pitch", "deg", -5f, 35f) },
            { "stickTurn",      new TuningHint("Turn speed, stick", "deg/s", 40f, 300f) },
            { "mouseTurn",      new TuningHint("Turn speed, mouse", "deg/count", 0.03f, 0.4f) },
            { "armClearance",   new TuningHint("Arms clear of the body", "m", 0f, 0.3f) },
        };

        /// <summary>
        /// Prefix of every id this section answers to on the command line, as in "Station
        /// walk.walkPace".
        /// </summary>
        public const string Title = "Station walk";

        /// <summary>The walking pace when walking (not running), m/s.</summary>
        public const float DefaultWalkPace = 1.4f;
        /// <summary>The walking pace on the sprint stick or key, m/s.</summary>
        public const float DefaultQuickPace = 2.8f;
        /// <summary>
        /// Defaults for camera distance (m), height (m) and pitch (deg).
        /// </summary>
        public const float DefaultDistance = 2.7f;
        public const float DefaultHeight = 1.5f;
        public const float DefaultPitch = 13f;
        /// <summary>Stick turn rate, deg/s (150 at full deflection).</summary>
        public const float DefaultStickTurn = 150f;
        /// <summary>Mouse turn rate: degrees of turn per unit of mouse delta.</summary>
        public const float DefaultMouseTurn = 0.12f;
        /// <summary>How far the arms are kept clear of the body, m.</summary>
        public const float DefaultArmClearance = 0.13f;

        /// <summary>The values themselves, live for the application's run.</summary>
        public static readonly WalkTuningValues Values = new WalkTuningValues();

        /// <summary>
        /// The getters clamp to their own ranges, which are at least as wide as the hints. walkPace
        /// is offered 0.6 to 2.2 but read within 0.5 to 2.5.
        /// </summary>
        public static float WalkPace
        {
            get { return Mathf.Clamp(Values.walkPace, 0.5f, 2.5f); }
        }
        public static float QuickPace
        {
            // Always at least 0.2 m/s faster than the walk: walkPace 2.0 with quickPace 1.9 reads
            // as 2.2.
            get { return Mathf.Clamp(Values.quickPace, WalkPace + 0.2f, 4.5f); }
        }
        public static float Distance
        {
            get { return Mathf.Clamp(Values.cameraDistance, 1.6f, 4f); }
        }
        public static float Height
        {
            get { return Mathf.Clamp(Values.cameraHeight, 1.1f, 2.2f); }
        }
        public static float Pitch
        {
            get { return Mathf.Clamp(Values.cameraPitch, -10f, 40f); }
        }

        /// <summary>How many times the pitch has been changed since the application's first frame.</summary>
        public static int PitchVersion { get; private set; }

        /// <summary>
        /// Bumped by WalkTuningSection when the pitch value changes or a null field is reported.
        /// </summary>
        internal static void PitchChanged() { PitchVersion++; }
        public static float StickTurn
        {
            get { return Mathf.Clamp(Values.stickTurn, 20f, 400f); }
        }
        public static float MouseTurn
        {
            get { return Mathf.Clamp(Values.mouseTurn, 0.01f, 0.6f); }
        }

        public static float ArmClearance
        {
            get { return Mathf.Clamp(Values.armClearance, 0f, 0.40f); }
        }
    }
}
