/*
 * Holds one frame's state shared between the rig and its form extensions: values to read, outputs
 * they may set, and arrays with one slot per side. ResetOutputs returns the outputs to their unset
 * values; extensions then write into them, summing additive ones with +=, as ExampleLookIntoTurn
 * does with headYawAdd. BlendPose and FindPose let an extension pull the working pose toward a
 * library pose, and PredictLegs forwards to a callback set from inside the assembly.
 */
using System;
using UnityEngine;

namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// What an extension can see and write.
    /// </summary>
    public sealed class FormContext
    {
        public RiderRig rig;
        public RigSkeleton skeleton;
        public BoardRig board;
        public PoseLibrary library;
        public RigTuning tuning;
        public Stance stance;
        public float toeSign;
        public float bindingHeight;
        public RigInput input;
        public float dt;
        public bool snap;
        public bool poseForced;
        public bool hold;

        public Quaternion baseFrame;
        public Vector3 fForward;
        public Vector3 fRight;
        public Vector3 fUp;
        public Quaternion balanceFrame;
        public float travel;
        public float travelSign;
        public float aLat;
        public float aN;
        /// <summary>scalar speed.</summary>
        public float speed;

        // ── loop timers (seconds since the event) ────────────────────────────────────────────
        public float sincePop;
        public float sincePush;
        public float sinceLand;
        public float sinceTakeoff;
        public float sinceBail;
        public bool landSketchy;

        public float phi;
        public float phiRate;
        public float edge;
        public float suspY;
        public float suspV;
        public float env;
        public float grabWeight;
        public float windup;
        public float spinLead;

        // ── outputs: NaN means "not set this frame" ──────────────────────────────────────────
        public float phiTarget;
        public float phiResponse;
        public float suspFrequency;
        public float suspDamping;
        public float landingKick;
        public float chestCounterAngle;
        public Vector3 frameNormal;
        public float envGrabHold;
        public float suspLoadScale;
        public float landingKickTime;
        public float poseResponse;
        public float carveLeanMax;
        public float chestFollowLag;

        /// <summary>
        /// Working pose that BlendPose edits in place; ResetOutputs leaves it alone.
        /// </summary>
        public RiderPose pose;

        // ── additive outputs: cleared to zero each frame ─────────────────────────────────────
        public float twistWorld;
        public float boardPitchAdd;
        public float boardYawAdd;
        public float boardRollAdd;
        public float boardLiftAdd;
        /// <summary>
        /// ResetOutputs sets this one to 1, not 0, unlike its neighbours.
        /// </summary>
        public float ollieScale;
        public float suspOffset;
        public float bodyYawAdd;
        public Vector3 rootShift;
        public float headYawAdd;
        public float headPitchAdd;
        /// <summary>
        /// ResetOutputs clears useGaze but leaves gazePoint holding the last value written.
        /// </summary>
        public bool useGaze;
        public Vector3 gazePoint;

        public Vector3 boardPosition;
        public Quaternion boardRotation;
        public Vector3 predictedHipsMid;

        /// <summary>
        /// Installed from inside the assembly; PredictLegs is the public way to call it.
        /// </summary>
        internal Func<float[], float[], bool> predictLegs;

        /// <summary>
        /// Five weights read by index; ExampleLookIntoTurn scales its head yaw by entry 0.
        /// </summary>
        public readonly float[] stateWeight = new float[5];
        public readonly Vector3[] armGoal = new Vector3[2];
        public readonly float[] armFollow = new float[2];
        public readonly bool[] armOnLocator = new bool[2];
        public readonly Vector3[] armLocatorPoint = new Vector3[2];
        public readonly Vector3[] shoulder = new Vector3[2];
        /// <summary>
        /// Starts at identity because a default Quaternion is all zeros and not a rotation;
        /// ResetOutputs resets shoulderDelta this way but not handFrame.
        /// </summary>
        public readonly Quaternion[] handFrame = { Quaternion.identity, Quaternion.identity };
        public readonly float[] handFrameW = new float[2];
        public readonly Quaternion[] shoulderDelta = { Quaternion.identity, Quaternion.identity };
        public readonly float[] armGrabW = new float[2];
        public readonly float[] handCeiling = new float[2];
        public readonly float[] handCeilingW = new float[2];
        public readonly Vector3[] ankleTarget = new Vector3[2];
        public readonly Quaternion[] footTarget = new Quaternion[2];

        /// <summary>Asks the rig for the legs' predicted knee flex and shank lean; false when nothing answers.</summary>
        public bool PredictLegs(float[] kneeFlex, float[] shankLean)
        {
            // False when no callback is installed or when it returns false; both arrays are passed
            // to the callback as given.
            return predictLegs != null && predictLegs(kneeFlex, shankLean);
        }

        /// <summary>Moves <see cref="pose"/> toward <paramref name="p"/> by <paramref name="w"/> (capped at 1).</summary>
        public void BlendPose(RiderPose p, float w)
        {
            // !(w > 0f) also rejects NaN, since NaN fails every comparison; a weight of zero or
            // less leaves the pose unchanged.
            if (p == null || !(w > 0f)) { return; }
            if (w > 1f) { w = 1f; }
            // Linear mix per field. Example: boardRoll 10 blended toward 20 with w 0.25 gives 10 ×
            // 0.75 + 20 × 0.25 = 12.5; w 1 copies p's value.
            float keep = 1f - w;
            // into is the same object as pose, so every line below updates pose directly; pose
            // must not be null here.
            RiderPose into = pose;
            into.boardRoll = into.boardRoll * keep + p.boardRoll * w;
            into.boardPitch = into.boardPitch * keep + p.boardPitch * w;
            into.boardYaw = into.boardYaw * keep + p.boardYaw * w;
            into.boardLift = into.boardLift * keep + p.boardLift * w;
            into.flexNose = into.flexNose * keep + p.flexNose * w;
            into.flexTail = into.flexTail * keep + p.flexTail * w;
            into.pelvisHeight = into.pelvisHeight * keep + p.pelvisHeight * w;
            into.pelvisShiftToe = into.pelvisShiftToe * keep + p.pelvisShiftToe * w;
            into.pelvisShiftNose = into.pelvisShiftNose * keep + p.pelvisShiftNose * w;
            into.pelvisOpen = into.pelvisOpen * keep + p.pelvisOpen * w;
            into.pelvisPitch = into.pelvisPitch * keep + p.pelvisPitch * w;
            into.pelvisRoll = into.pelvisRoll * keep + p.pelvisRoll * w;
            into.chestTwist = into.chestTwist * keep + p.chestTwist * w;
            into.chestPitch = into.chestPitch * keep + p.chestPitch * w;
            into.chestRoll = into.chestRoll * keep + p.chestRoll * w;
            into.headYaw = into.headYaw * keep + p.headYaw * w;
            into.headPitch = into.headPitch * keep + p.headPitch * w;
            into.gazeWeight = into.gazeWeight * keep + p.gazeWeight * w;
            into.kneeSpreadFront = into.kneeSpreadFront * keep + p.kneeSpreadFront * w;
            into.kneeSpreadRear = into.kneeSpreadRear * keep + p.kneeSpreadRear * w;
        }

        /// <summary>The library's pose of that name, or <c>null</c>.</summary>
        public RiderPose FindPose(string name)
        {
            // Without a library there is no pose, and BlendPose ignores the null it gets.
            if (library == null) { return null; }
            return library.Find(name);
        }

        internal void ResetOutputs()
        {
            // Every optional output in this chain becomes NaN; an output left out of it keeps last
            // frame's value.
            phiTarget = phiResponse = suspFrequency = suspDamping = landingKick = landingKickTime
                = poseResponse = carveLeanMax = suspLoadScale = chestCounterAngle = envGrabHold = chestFollowLag = float.NaN;
            twistWorld = boardPitchAdd = boardYawAdd = boardRollAdd = boardLiftAdd = suspOffset = bodyYawAdd = 0f;
            rootShift = Vector3.zero;
            ollieScale = 1f;
            headYawAdd = headPitchAdd = 0f;
            useGaze = false;
            // Only these per-side arrays are reset; armGoal, ankleTarget, footTarget, handFrame
            // and the other arrays keep what was last written.
            shoulderDelta[0] = shoulderDelta[1] = Quaternion.identity;
            handFrameW[0] = handFrameW[1] = 0f;
            handCeilingW[0] = handCeilingW[1] = 0f;
            // frameNormal is set to zero, not NaN, unlike the other outputs in its group.
            frameNormal = Vector3.zero;
        }
    }
}
