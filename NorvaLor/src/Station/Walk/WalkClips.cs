using System;
using System.IO;
using UnityEngine;

namespace NorvaLor.Station.Walk
{
    /// <summary>
    ///     The shipped walk cycles: baked joint positions per sample, read from a JSON file.
    ///     Playback needs no per-frame math beyond interpolation between samples.
    /// </summary>
    [Serializable]
    public sealed class WalkClipFile
    {
        public string format;
        public string[] joints;
        /// <summary>Clip sample rate in Hz.</summary>
        public float rate;
        public float tposeLeg;
        public float tposeHipSpacing;
        public float headTipLength;
        public float[] tpose;
        public WalkClipData[] clips;
    }

    [Serializable]
    public sealed class WalkClipData
    {
        public string name;
        public float duration;
        public float speed;
        public float stride;
        public float hipsHeight;
        public int samples;
        public float leftContactStart;
        public float leftContactEnd;
        public float rightContactStart;
        public float rightContactEnd;
        public float[] pos;
        public float[] low;
    }

    /// <summary>
    /// Clip indices are Idle, Walk and Jog. Positions are stored flat as x, y, z per joint per
    /// sample.
    /// </summary>
    public sealed class WalkClips
    {
        public const int Idle = 0, Walk = 1, Jog = 2;

        /// <summary>Joint indices into each sample's position rows.</summary>
        public const int Hips = 0, Spine1 = 1, Spine2 = 2, Spine3 = 3, Neck = 4, Head = 5, HeadTip = 6;

        /// <summary>Left/right pairs: the right joint is the left one + 1.</summary>
        public const int ClavicleL = 7, ClavicleR = 8;

        public const int ShoulderL = 9, ShoulderR = 10, ElbowL = 11, ElbowR = 12;
        public const int WristL = 13, WristR = 14, FingerL = 15, FingerR = 16;
        public const int HipL = 17, HipR = 18, KneeL = 19, KneeR = 20;
        public const int AnkleL = 21, AnkleR = 22, BallL = 23, BallR = 24, ToeTipL = 25, ToeTipR = 26;
        public const int JointCount = 27;
        public readonly WalkClipFile File;
        /// <summary>The neutral-standing skeleton's position of each of the 27 joints.</summary>
        public readonly Vector3[] TPose = new Vector3[JointCount];
        public string Error = "";

        /// <summary>Why the last read failed.</summary>
        public static string LastError = "";

        private static WalkClips shared;

        private WalkClips(WalkClipFile f)
        {
            File = f;
        }

        /// <summary>
        /// Loaded lazily once. A failed load leaves it null, so each access reads the file again
        /// until one succeeds.
        /// </summary>
        public static WalkClips Shared
        {
            get
            {
                if (shared != null)
                    return shared;
                shared = LoadFrom(Path.Combine(
                    Application.streamingAssetsPath, "Walk", "walk-clips.json"));
                return shared;
            }
        }

        /// <summary>
        /// Returns null on any failure, with the reason in LastError and the log. Exceptions from
        /// reading or parsing are caught here.
        /// </summary>
        public static WalkClips LoadFrom(string path)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    LastError = path + ": no such file";
                    Debug.LogError("[Walk] " + LastError);
                    return null;
                }

                WalkClipFile file = JsonUtility.FromJson<WalkClipFile>(System.IO.File.ReadAllText(path));
                // Needs exactly three clips, one per Idle, Walk and Jog index, and 27 joints, with
                // the T-pose as 81 floats.
                if (file == null || file.clips == null || file.clips.Length != 3 ||
                    file.joints == null || file.joints.Length != JointCount ||
                    file.tpose == null || file.tpose.Length != JointCount * 3)
                {
                    LastError = path + ": not a walk-clips file";
                    Debug.LogError("[Walk] " + LastError);
                    return null;
                }

                WalkClips clips = new WalkClips(file);
                // The coordinates of joint j sit at j*3 to j*3+2.
                for (int j = 0; j < JointCount; j++)
                    clips.TPose[j] = new Vector3(
                        file.tpose[j * 3], file.tpose[j * 3 + 1], file.tpose[j * 3 + 2]);
                const int stride = JointCount * 3;
                foreach (WalkClipData clip in file.clips)
                {
                    // Each sample holds 81 position floats and two low values, left then right. So
                    // 40 samples need 3240 and 80 floats.
                    if (clip.pos == null || clip.pos.Length != clip.samples * stride ||
                        clip.low == null || clip.low.Length != clip.samples * 2)
                    {
                        LastError = path + ": clip " + clip.name + " has the wrong size";
                        Debug.LogError("[Walk] " + LastError);
                        return null;
                    }
                }

                return clips;
            }
            catch (Exception e)
            {
                LastError = path + " not read: " + e.Message;
                Debug.LogError("[Walk] " + LastError);
                return null;
            }
        }

        public WalkClipData Clip(int i)
        {
            return File.clips[i];
        }

        public float Speed(int i)
        {
            return File.clips[i].speed;
        }

        public float Stride(int i)
        {
            return File.clips[i].stride;
        }

        public float Leg => File.tposeLeg;

        public float HipSpacing => File.tposeHipSpacing;

        /// <summary>
        ///     Adds <paramref name="weight" />-scaled joint positions for gait <paramref name="phase" />
        ///     (0..1) of one clip, interpolating between samples and wrapping from the last back to
        ///     the first. <paramref name="into" /> is indexed by joint; the two low values
        ///     accumulate weighted as well, so clips can be blended directly.
        /// </summary>
        public void Add(int clip, float phase, float weight, Vector3[] into,
            ref float lowL, ref float lowR)
        {
            // A zero-weight clip adds nothing, so callers can pass all three clips every frame.
            if (weight <= 0f)
                return;
            WalkClipData c = File.clips[clip];
            // With 40 samples, phase 0.5125 gives f 20.5 and blends samples 20 and 21 equally.
            // Phase 1.25 wraps to 0.25.
            float f = Mathf.Repeat(phase, 1f) * c.samples;
            // Rounding can make f equal samples. The clamp keeps i on the last sample, and that
            // sample's neighbour wraps to the first.
            int i = Mathf.Min((int)f, c.samples - 1);
            int j = (i + 1) % c.samples;
            float t = f - i;
            const int stride = JointCount * 3;
            for (int joint = 0; joint < JointCount; joint++)
            {
                int a = i * stride + joint * 3;
                int b = j * stride + joint * 3;
                // Accumulates rather than assigns, so the caller must zero into. Blend weights
                // that sum to 1 keep positions at clip scale.
                into[joint] += weight * new Vector3(
                    Mathf.Lerp(c.pos[a], c.pos[b], t),
                    Mathf.Lerp(c.pos[a + 1], c.pos[b + 1], t),
                    Mathf.Lerp(c.pos[a + 2], c.pos[b + 2], t));
            }

            lowL += weight * Mathf.Lerp(c.low[i * 2], c.low[j * 2], t);
            lowR += weight * Mathf.Lerp(c.low[i * 2 + 1], c.low[j * 2 + 1], t);
        }

        /// <summary>
        ///     <paramref name="joint" />'s position in <paramref name="clip" /> at gait phase
        ///     <paramref name="phase" /> (0..1). A convenience wrapper over Add, for callers that
        ///     need only one unblended position.
        /// </summary>
        public Vector3 Joint(int clip, float phase, int joint)
        {
            // Allocates a fresh array and runs the whole Add to read one joint.
            Vector3[] tmp = new Vector3[JointCount];
            float lowL = 0, lowR = 0;
            Add(clip, phase, 1f, tmp, ref lowL, ref lowR);
            return tmp[joint];
        }

        /// <summary>
        ///     The joint on side <paramref name="s" /> of a left/right pair: the left joint for 0,
        ///     the right one for 1.
        /// </summary>
        public static int Side(int leftIndex, int s)
        {
            // Relies on every right joint index being its left one plus one, as in the constants
            // above.
            return leftIndex + s;
        }
    }
}
