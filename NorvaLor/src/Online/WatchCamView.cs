using System;
using System.Diagnostics;
using System.Globalization;
using NorvaLor.Look;
using NorvaLor.Online.Match;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Online
{
    /// <summary>
    /// Points the camera rig at the rider the watching rule names. The
    /// crossing between the riders is chosen with "-watchCross": "dip" (the
    /// default) is a short cut through black, "travel" is a glide along the
    /// street.
    /// 
    /// This class moves the rig, not a second camera. WatchCam owns the rule
    /// of who is shown and when.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class WatchCamView : MonoBehaviour
    {
        /// <summary>
        /// How far the travel rises between the two riders, in metres.
        /// </summary>
        public const float TravelRise = 5f;
        /// <summary>
        /// The post-exposure at full blackout, in EV100.
        /// </summary>
        public const float DipStops = -12f;
        /// <summary>
        /// The dip weight from which the picture counts as dark.
        /// </summary>
        public const float DarkFrom = 0.25f;

        /// <summary>
        /// True while this view drives the rig this frame.
        /// </summary>
        public static bool Driving { get; private set; }
        /// <summary>
        /// The smoothed blackout weight written by this view this frame.
        /// </summary>
        public static float DipWeight { get; private set; }
        /// <summary>
        /// True while the blackout is dark enough to hide the picture.
        /// </summary>
        public static bool Dark
        {
            // DipWeight is the smoothed weight, so the picture counts as dark from a linear
            // blackout of about 0.33 (smoothstep of 0.33 is about 0.25), not from 0.25.
            get { return DipWeight >= DarkFrom; }
        }

        OnlineSession session;
        WatchCam rule;
        CameraRig rig;
        Volume dip;
        VolumeProfile dipProfile;
        WatchSubject lastShown;
        bool wasDriven;
        Vector3 travelFrom;
        Vector3 travelFromVel;
        Vector3 travelFromHead;
        float travelFromSpeed;
        float nextFact;
        float insideSeconds;
        float drivenSeconds;
        int insideFrames;
        int drivenFrames;
        // Whether this camera set the look focus, so only it clears it.
        bool focusing;

        /// <summary>
        /// Any "-watchCross" value other than "travel", or none at all, gives the dip.
        /// </summary>
        void Awake()
        {
            session = GetComponent<OnlineSession>();
            string style = Arg("-watchCross");
            rule = new WatchCam(style == "travel" ? CrossStyle.Travel : CrossStyle.Dip);
            // The HUD asks this view whether it drives the rig; OnDestroy clears the hook again.
            StreetHudBinder.OnlineWatching = delegate { return Driving; };
            Debug.Log("[Online] the watching camera: crossing by "
                + (rule.Style == CrossStyle.Dip
                    ? "a dip to black"
                    : "a travel along the street")
                + " (" + rule.CrossMs + " ms)");
        }

        /// <summary>
        /// The value after the first occurrence of the name; null when the name is absent or is the
        /// last argument.
        /// </summary>
        static string Arg(string name)
        {
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, name);
            return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
        }

        /// <summary>
        /// Seconds of the monotonic Stopwatch, three decimals in the invariant culture, so log
        /// lines read the same in any locale.
        /// </summary>
        static string Clock
        {
            get
            {
                return (Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency)
                    .ToString("0.000", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Multiplies before dividing to keep sub-second precision. The product overflows only past
        /// long.MaxValue / 1000 ticks; at a 10 MHz frequency that is about 29 years of uptime.
        /// </summary>
        static long NowMs
        {
            get { return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency; }
        }

        // The camera lets go at once when the session ends.
        void OnDestroy()
        {
            // The statics are read by other code, so they drop before anything else is torn down.
            Driving = false;
            DipWeight = 0f;
            if (focusing)
            {
                LookFocus.Follow(null, 0f);
                focusing = false;
            }
            if (StreetHudBinder.OnlineWatching != null)
                StreetHudBinder.OnlineWatching = null;
            // Hands the rig back; it resumes behind the rider only while one still exists.
            if (rig != null && rig.Driven)
            {
                rig.Driven = false;
                if (rig.rider != null)
                    rig.ResumeOnRider();
                Debug.Log("[Online] FACT watch camera home at once: the session"
                    + " ended (state " + (session != null && session.Flow != null
                        ? session.Flow.State.ToString() : "?")
                    + ") at this Mac's clock " + Clock + " s");
            }
            // The dip Volume and its profile were made at runtime by SetDip, so they are destroyed
            // here.
            if (dip != null) Destroy(dip.gameObject);
            if (dipProfile != null) Destroy(dipProfile);
            if (drivenFrames > 0)
                Debug.Log("[Online] FACT watch camera closing: driven "
                    + drivenFrames + " frames ("
                    + drivenSeconds.ToString("0.0", CultureInfo.InvariantCulture)
                    + " s), the lens inside something " + insideFrames + " frames");
        }

        void LateUpdate()
        {
            // Nothing to watch until the session has both a flow and a match.
            if (session == null || session.Flow == null || session.Match == null)
                return;
            // The rig is looked up once and kept; a rig without a rider leaves the camera alone.
            if (rig == null)
                rig = FindAnyObjectByType<CameraRig>();
            if (rig == null || rig.rider == null)
                return;
            RoundFlow flow = session.Flow;
            OnlineMatch m = session.Match;
            RemoteRiderView view = session.View;
            RiderSnapshot snap = session.ShownSnapshot;
            WatchCamInput inp = new WatchCamInput();
            inp.state = flow.State;
            inp.mine = flow.Mine;
            inp.otherPresent = m.OtherPresent;
            // His copy counts only when it is shown and bound, and its snapshot is riding.
            inp.copyShown = view != null && view.Shown && view.IsBound
                && snap != null && snap.mode == SnapshotMode.Riding;
            // A non-negative QuietSecondsLeft means the quiet spell is on.
            inp.quiet = flow.QuietSecondsLeft >= 0;
            inp.otherDone = false;
            WatchCamOutput output = rule.Step(NowMs, in inp);
            if (output.said.Length > 0)
                Debug.Log("[Online] FACT watch camera " + output.said
                    + " (state " + inp.state + ", round " + m.Round
                    + ") at this Mac's clock " + Clock + " s");
            // A captured render frame steps by deltaTime, anything else by
            // unscaled time.
            float dt = Time.captureDeltaTime > 0f
                ? Time.deltaTime : Time.unscaledDeltaTime;
            // A snap home overrides driving, even when the rule still drives.
            if (output.driven && !output.snappedHome)
            {
                Drive(in output, view, snap, dt);
                wasDriven = true;
            }
            else
            {
                if (rig.Driven)
                {
                    // A travel that lets go leaves the rig where it is; only a dip or a snap home
                    // jumps back.
                    rig.Driven = false;
                    // A dip, or a snap home, goes straight back behind the
                    // rider.
                    if (rule.Style == CrossStyle.Dip || output.snappedHome)
                        rig.ResumeOnRider();
                }
                wasDriven = false;
                // Resetting to Me makes the next dip to the friend start with a fresh cut rather
                // than a follow step.
                lastShown = WatchSubject.Me;
            }
            Driving = output.driven && !output.snappedHome;
            // CameraOnOther is true only while driven and showing the friend.
            flow.CameraOnOther = Driving && output.shown == WatchSubject.Friend;
            // The depth of field and speed camera follow whoever is on screen.
            Focus(flow.CameraOnOther ? view : null, snap);
            // Runs on every frame, driven or not, so a blackout fades out after the camera lets
            // go.
            SetDip(output.black);
            Facts(in output, view, dt);
        }

        void Drive(in WatchCamOutput o, RemoteRiderView v, RiderSnapshot snap, float dt)
        {
            RiderController mine = rig.rider;
            // Without a copy, his position falls back to the rider's own.
            Vector3 theirPos = v != null ? v.transform.position : mine.transform.position;
            Vector3 theirVel = session.ShownVelocity;
            Vector3 theirHead = snap != null
                ? Quaternion.Euler(0f, snap.heading, 0f) * Vector3.forward
                : mine.Heading;
            // Prefers the snapshot speed and falls back to the velocity's length.
            float theirSpeed = snap != null ? snap.speed : theirVel.magnitude;
            if (rule.Style == CrossStyle.Dip)
            {
                if (o.shown == WatchSubject.Friend)
                {
                    rig.Driven = true;
                    // The cut lands behind his copy at once, then follows it.
                    if (lastShown != WatchSubject.Friend)
                        rig.BeginFollow(theirPos, theirVel, theirHead, theirSpeed, true);
                    else
                        rig.StepFollow(theirPos, theirVel, theirHead, theirSpeed, 0f,
                            rig.ChaseSmoothTime, dt);
                }
                else if (rig.Driven)
                {
                    rig.Driven = false;
                    rig.ResumeOnRider();
                }
                lastShown = o.shown;
                return;
            }
            // The glide between the copies, starting from the rider's own
            // position and heading.
            Vector3 minePos = mine.transform.position;
            Vector3 mineVel = mine.Velocity;
            Vector3 mineHead = mine.Heading;
            float mineSpeed = mine.Speed;
            // The first driven frame of a travel starts the follow from the rider's own state,
            // with no cut.
            if (!rig.Driven)
            {
                rig.Driven = true;
                rig.BeginFollow(minePos, mineVel, mineHead, mineSpeed, false);
            }
            // Not crossing means the travel has settled on his copy.
            if (!o.crossing)
            {
                rig.StepFollow(theirPos, theirVel, theirHead, theirSpeed, 0f,
                    rig.ChaseSmoothTime, dt);
                lastShown = WatchSubject.Friend;
                return;
            }
            bool toFriend = o.to == WatchSubject.Friend;
            // Going home swaps the ends, so the eased t always runs from the shown rider to the
            // other.
            Vector3 fromP = toFriend ? minePos : theirPos;
            Vector3 toP = toFriend ? theirPos : minePos;
            Vector3 fromV = toFriend ? mineVel : theirVel;
            Vector3 toV = toFriend ? theirVel : mineVel;
            Vector3 fromH = toFriend ? mineHead : theirHead;
            Vector3 toH = toFriend ? theirHead : mineHead;
            float fromS = toFriend ? mineSpeed : theirSpeed;
            float toS = toFriend ? theirSpeed : mineSpeed;
            // Position, velocity, heading and speed use the eased t.
            float e = WatchCam.Ease(o.t);
            Vector3 cp = Vector3.Lerp(fromP, toP, e);
            Vector3 cv = Vector3.Lerp(fromV, toV, e);
            // Slerp turns the heading between the two directions instead of cutting a chord
            // between them.
            Vector3 ch = Vector3.Slerp(fromH, toH, e);
            // Tight smoothing mid-travel, the chase smoothing near either end.
            float smooth = Mathf.Lerp(0.03f, rig.ChaseSmoothTime,
                Mathf.Abs(2f * o.t - 1f));
            // At t 0.25 or 0.75 the smoothing is halfway between 0.03 s and ChaseSmoothTime. The
            // height is taken from the raw t with TravelRise.
            rig.StepFollow(cp, cv, ch, Mathf.Lerp(fromS, toS, e),
                WatchCam.Rise(o.t, TravelRise), smooth, dt);
            lastShown = o.shown;
        }

        /// <summary>
        /// Points the depth of field, blur and speed camera at his copy while
        /// it is on screen, and back at the rider otherwise.
        /// </summary>
        void Focus(RemoteRiderView v, RiderSnapshot snap)
        {
            // A null view means the rider's own is on screen; focus is cleared only if this camera
            // set it.
            if (v == null)
            {
                if (focusing)
                {
                    LookFocus.Follow(null, 0f);
                    focusing = false;
                    Debug.Log("[Online] FACT watch camera looks on me again"
                        + " (depth of field, blur, speed camera)");
                }
                return;
            }
            float speed = snap != null ? snap.speed : session.ShownVelocity.magnitude;
            LookFocus.Follow(v.transform, speed);
            if (!focusing)
            {
                focusing = true;
                Debug.Log("[Online] FACT watch camera looks on his copy"
                    + " (depth of field focus, blur and speed camera by his"
                    + " speed " + speed.ToString("0.0", CultureInfo.InvariantCulture)
                    + " m/s)");
            }
        }

        /// <summary>
        /// Smoothstep of the linear fraction: black 0.25 gives a weight of 0.15625, and black 0.5
        /// gives 0.5.
        /// </summary>
        void SetDip(float black)
        {
            // Smoothstep of the linear blackout fraction.
            DipWeight = black <= 0f ? 0f : black * black * (3f - 2f * black);
            // At zero the Volume is kept with weight 0 so the next dip can reuse it.
            if (black <= 0f)
            {
                if (dip != null) dip.weight = 0f;
                return;
            }
            if (dip == null)
            {
                var go = new GameObject("Watch camera dip");
                // Takes the layer of an existing Volume so the camera's volume layer mask picks
                // the dip up.
                Volume any = FindAnyObjectByType<Volume>();
                if (any != null)
                    go.layer = any.gameObject.layer;
                dip = go.AddComponent<Volume>();
                dip.isGlobal = true;
                // A high priority puts the dip above the scene's other global volumes.
                dip.priority = 1000f;
                // A profile of its own, never a shared asset.
                dipProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                // The override of DipStops is scaled by the Volume's weight.
                dipProfile.Add<ColorAdjustments>(true)
                    .postExposure.Override(DipStops);
                dip.sharedProfile = dipProfile;
            }
            dip.weight = DipWeight;
        }

        void Facts(in WatchCamOutput o, RemoteRiderView v, float dt)
        {
            if (!Driving) return;
            drivenFrames++;
            drivenSeconds += dt;
            Vector3 lens = rig.transform.position;
            // The lens must stay in the open.
            bool inside = Physics.CheckSphere(lens, 0.05f, rig.collisionMask,
                QueryTriggerInteraction.Ignore);
            if (inside)
            {
                insideFrames++;
                insideSeconds += dt;
                Debug.Log("[Online] FACT watch camera lens inside something at ("
                    + lens.x.ToString("F2", CultureInfo.InvariantCulture) + ", "
                    + lens.y.ToString("F2", CultureInfo.InvariantCulture) + ", "
                    + lens.z.ToString("F2", CultureInfo.InvariantCulture) + ")");
            }
            // The movie line, once a second: which copy it is on, where the
            // lens is, where his copy is, and the blackout.
            float now = Time.unscaledTime;
            // Unscaled time keeps the once-a-second line independent of the time scale.
            if (now < nextFact) return;
            nextFact = now + 1f;
            // Zero when no copy exists, so the logged distance is then to the origin.
            Vector3 theirs = v != null ? v.transform.position : Vector3.zero;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Online] FACT watch camera follows {0}{1}: lens at"
                + " ({2:F2}, {3:F2}, {4:F2}), his copy at z {5:F1},"
                + " {6:F1} m from the lens; mine at z {7:F1}; dark {8:F2};"
                + " this Mac's clock {9} s",
                o.crossing ? "crossing to " : "",
                WatchCam.Name(o.crossing ? o.to : o.from),
                lens.x, lens.y, lens.z, theirs.z,
                Vector3.Distance(lens, theirs),
                rig.rider.transform.position.z, o.black, Clock));
        }
    }
}
