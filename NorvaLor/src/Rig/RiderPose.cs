using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// One arm of a pose — a hand target and how the solver orients the hand (RIG_SPEC §10.2,
    /// §11.7.3). Positions are metres in the Ride.Board corner frame (RIG_SPEC §2); space and
    /// orient keep the design tool's string forms.
    /// </summary>
    [Serializable]
    public class ArmGoal
    {
        public Vector3 position;
        public float elbowSwivel;
        public Vector3 handEuler;               // degrees, Euler angles of the hand for "Free"
        /// <summary>
        /// Held as strings in the design tool's spelling, so the values must match exactly.
        /// </summary>
        public string space = "Chest";          // Neutral | Chest | WorldBase
        public string locator = "";             // "" | LGrabPoint | RGrabPoint
        public float follow = 0.4f;             // [0,1]
        public string orient = "Natural";       // PalmsIn | PalmsDown | BackSlap | Free | Natural
        public float fingerCurl = 0.3f;         // 0..1, RIG_SPEC §10.9, §14.1
    }

    /// <summary>
    /// One pose-library entry — the body-angle layer, the authored silhouette
    /// (RIG_SPEC §10.3, §11.7.1, §11.7.2).
    /// </summary>
    [Serializable]
    public class RiderPose
    {
        public string name = "";
        public string labState = "Grounded";    // Grounded | Riding | Air | Grabbing | Grinding

        // Authored mode: board card angles, degrees. Also the rail-tilt wire target.
        public float boardRoll;
        public float boardPitch;
        public float boardYaw;
        public float boardLift;

        // Authored mode: flex wire targets, 0..1.
        public float flexNose;
        public float flexTail;

        // Authored mode: body angles.
        public float pelvisHeight = 0.9f;
        public float pelvisShiftToe;
        public float pelvisShiftNose;
        public float pelvisOpen = 20f;
        public float pelvisPitch;
        public float pelvisRoll;
        public float chestTwist;
        public float chestPitch;
        public float chestRoll;
        public float headYaw;
        public float headPitch;

        public float gazeWeight = 1f;

        // Stance geometry (RIG_SPEC §10.4).
        public float kneeSpreadFront = 8f;
        public float kneeSpreadRear = 8f;

        /// <summary>
        /// Default hand targets, in the board corner frame, for poses whose JSON omits the arm.
        /// </summary>
        public ArmGoal frontArm = new ArmGoal { position = new Vector3(0.12f, -0.78f, 0.3f) };
        public ArmGoal rearArm = new ArmGoal { position = new Vector3(0.05f, -0.8f, -0.28f) };
    }

    /// <summary>
    /// The authoring layer: every named pose, the set the matcher draws, and live rig tuning —
    /// round-tripped with the RIG_TUNE button so posing and tuning never drift apart
    /// (RIG_SPEC §10.3, §11.2, §11.7.7).
    /// </summary>
    [Serializable]
    public class PoseLibrary
    {
        /// <summary>Every pose the constructor must find (RIG_SPEC §5.3, §10.3) — its up-front reference check.</summary>
        public static readonly string[] RequiredPoses =
        {
            "Ride_Neutral", "Ride_Crouch", "Ride_Tuck", "Idle_Stand", "Carve_Toe", "Carve_Heel",
            "Brake_Heel", "Pop_Extend", "Air_Neutral",
            "Grab_Indy", "Grab_Method", "Grab_Mute", "Grab_Melon",
            "Grab_Stalefish", "Grab_Tail", "Grab_Nose",
            "Butter_Tail", "Butter_Nose", "Rail_Boardslide", "Rail_5050", "Push", "Bail_Slide",
            "Brake_Toe", "Bail_Back", "Bail_Forward"
        };

        /// <summary>The seven grab wells the panel syncs poses to (RIG_SPEC §15).</summary>
        public static readonly string[] GrabPoses =
        {
            "Grab_Indy", "Grab_Method", "Grab_Mute", "Grab_Melon",
            "Grab_Stalefish", "Grab_Tail", "Grab_Nose"
        };

        public int version = 1;
        public RigTuning tuning = new RigTuning();
        public List<RiderPose> poses = new List<RiderPose>();

        // Lookup index rebuilt on demand — never serialized.
        [NonSerialized] private Dictionary<string, RiderPose> index;

        public static string DefaultPath => Path.Combine(Application.streamingAssetsPath,
            "Rig", "poses.json");

        public RiderPose Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Built once from poses. With duplicate names the later entry wins. Later list edits
            // are seen only after index is cleared, as FindOrNeutral does.
            if (index == null)
            {
                index = new Dictionary<string, RiderPose>(poses.Count);
                foreach (var p in poses)
                    if (p != null && !string.IsNullOrEmpty(p.name)) index[p.name] = p;
            }
            return index.TryGetValue(name, out var found) ? found : null;
        }

        /// <summary>Matcher fallback (RIG_SPEC §11.2): Find, else Ride_Neutral, else a fresh neutral.</summary>
        public RiderPose FindOrNeutral(string name)
        {
            var p = Find(name) ?? Find("Ride_Neutral");
            if (p != null) return p;
            // The fallback is added to the library, so later lookups return this same instance
            // instead of a fresh one each call.
            p = new RiderPose { name = "Ride_Neutral" };
            poses.Add(p);
            // Cleared so the next Find rebuilds the index and includes the new pose.
            index = null;
            return p;
        }

        public static PoseLibrary FromJson(string json)
        {
            // Ensures callers never see a null tuning or pose list, whatever the JSON omitted.
            var lib = JsonUtility.FromJson<PoseLibrary>(json) ?? new PoseLibrary();
            if (lib.tuning == null) lib.tuning = new RigTuning();
            if (lib.poses == null) lib.poses = new List<RiderPose>();
            return lib;
        }

        /// <summary>Loads the library, or an empty one when the file is missing — nothing is hardcoded (RIG_SPEC §17.4).</summary>
        public static PoseLibrary Load(string path = null)
        {
            path = string.IsNullOrEmpty(path) ? DefaultPath : path;
            // Read and parse errors are both caught, so a bad file yields an empty library;
            // FindOrNeutral then supplies Ride_Neutral on demand.
            try
            {
                if (File.Exists(path)) return FromJson(File.ReadAllText(path));
                Debug.LogWarning($"[Rig] Pose library not found at {path}; using defaults.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Rig] Could not read pose library {path}: {ex.Message}");
            }
            return new PoseLibrary();
        }

        /// <summary>Pretty JSON — RIG_TUNE live edits round-trip through this file by hand (RIG_SPEC §17.4).</summary>
        public string ToJson() => JsonUtility.ToJson(this, true);
    }
}
