/*
 * Gathers rider and score events into a latch as they fire, samples the rider on each physics
 * tick, and once per rendered frame reads the rider afresh and lets the latch add what it
 * gathered, producing one RideFeedbackInput. Rider handlers are attached in OnEnable and detached
 * in OnDisable; score handlers are attached in Start and detached in OnDestroy. FixedUpdate
 * records the last tick's body position, pop charge and speed, which later events and the frame
 * build read. The frame is built by whichever comes first, Update or a read of Current, and
 * builtFrame keeps it to one build per frame.
 */
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>Builds one RideFeedbackInput a frame from the rider's read-only signals and the score events (section 10.7).</summary>
    [DefaultExecutionOrder(20)]
    public class RideFeedbackSource : MonoBehaviour
    {
        public RiderController rider;
        [Tooltip("Its Scorer's events become TrickScored, PointsBanked and PointsLost. Found in the scene when empty.")]
        public TrickTracker tracker;
        [Tooltip("Its switch to Results is RunFinished. Found as RunManager.Instance when empty.")]
        public RunManager run;

        readonly RideFeedbackLatch latch = new RideFeedbackLatch();
        RideFeedbackInput current;
        /// <summary>
        /// Starts at -1 so the first read always builds, since Time.frameCount is never negative.
        /// </summary>
        int builtFrame = -1;
        float lastTickCharge;
        float lastTickSpeed;
        /// <summary>
        /// The largest speed over all bails since the last frame that carried Bailed; two bails at
        /// 4 and 7 before a build leave 7.
        /// </summary>
        float pendingBailSpeed;
        RunMode lastMode;
        ComboScorer scorer;
        Rigidbody body;
        Vector3 tickBodyPosition;
        bool haveTickBody;

        /// <summary>The input for the frame in progress, built on first read.</summary>
        public RideFeedbackInput Current
        {
            get
            {
                // A reader that runs before this component's Update still gets this frame's input
                // rather than the previous one.
                if (builtFrame != Time.frameCount) Build();
                return current;
            }
        }

        void Awake()
        {
            if (rider == null) rider = Object.FindAnyObjectByType<RiderController>();
            if (tracker == null) tracker = Object.FindAnyObjectByType<TrickTracker>();
        }

        void OnEnable()
        {
            // With no rider nothing is attached, and BuildFrame also returns early, so Current
            // stays at its default.
            if (rider == null) return;
            rider.Takeoff += OnTakeoff;
            rider.Popped += OnPopped;
            rider.Landed += OnLanded;
            rider.Bailed += OnBailed;
            rider.Pushed += OnPushed;
            rider.ResetPerformed += OnReset;
            rider.Bonked += OnBonked;
            // Clearing on enable drops events latched before a disable, so they are not delivered
            // late.
            latch.Clear();
            pendingBailSpeed = 0f;
        }

        void Start()
        {
            // Hooked only here and unhooked only in OnDestroy, so score events still reach the
            // latch while this component is disabled.
            if (tracker != null && tracker.Scorer != null)
            {
                scorer = tracker.Scorer;
                scorer.TrickScored += OnTrickScored;
                scorer.PointsBanked += OnBanked;
                scorer.PointsLost += OnLost;
            }
            if (run == null) run = RunManager.Instance;
            if (run != null) lastMode = run.Mode;
            WarmUp();
        }

        /// <summary>
        /// Calls every latch entry point on a throwaway latch and reads the rider once, before the
        /// first real frame, leaving the real latch untouched.
        /// </summary>
        void WarmUp()
        {
            if (rider == null) return;
            var inp = ReadRider(false, 0f);
            var throwaway = new RideFeedbackLatch();
            throwaway.Raise(RideFeedbackEvents.Takeoff);
            throwaway.RaisePopped(0.5f);
            throwaway.RaiseLanded(3f, LandingQuality.Clean);
            throwaway.RaiseBailed(BailReason.Crash);
            throwaway.RaisePoints(RideFeedbackEvents.TrickScored, 100);
            throwaway.RaiseBonk(Vector3.zero, true);
            throwaway.ObserveTick(RideState.Grounded, false, false);
            throwaway.ObserveTick(RideState.Grinding, true, false);
            throwaway.Take(false, ref inp);
            throwaway.Clear();
        }

        void OnDisable()
        {
            if (rider != null)
            {
                rider.Takeoff -= OnTakeoff;
                rider.Popped -= OnPopped;
                rider.Landed -= OnLanded;
                rider.Bailed -= OnBailed;
                rider.Pushed -= OnPushed;
                rider.ResetPerformed -= OnReset;
                rider.Bonked -= OnBonked;
            }
        }

        void OnDestroy()
        {
            if (scorer != null)
            {
                scorer.TrickScored -= OnTrickScored;
                scorer.PointsBanked -= OnBanked;
                scorer.PointsLost -= OnLost;
            }
        }

        void OnTakeoff(int segment)
        {
            latch.Raise(RideFeedbackEvents.Takeoff);
            // The pop charge is the one sampled in the last FixedUpdate, not read at event time.
            if (rider.LastTakeoffPopped) latch.RaisePopped(lastTickCharge);
        }
        void OnPopped() { latch.RaisePopped(lastTickCharge); }
        void OnLanded(LandingQuality q) { latch.RaiseLanded(rider.LastLandingImpact, q); }
        void OnBailed(BailReason r)
        {
            // Takes the larger of the last tick's speed and the speed now; landing-type bails also
            // count the impact, so tick 6, now 2, impact 9 gives 9, and they raise a Bail-quality
            // landing too.
            float bestSpeed = Mathf.Max(lastTickSpeed, rider.Speed);
            if (r == BailReason.SidewaysLanding || r == BailReason.HardImpact)
            {
                bestSpeed = Mathf.Max(bestSpeed, rider.LastLandingImpact);
                latch.RaiseLanded(rider.LastLandingImpact, LandingQuality.Bail);
            }
            if (bestSpeed > pendingBailSpeed) pendingBailSpeed = bestSpeed;
            latch.RaiseBailed(r);
        }
        void OnBonked(BonkResult b) { latch.RaiseBonk(b.point, b.kind == "tree"); }
        void OnPushed() { latch.Raise(RideFeedbackEvents.Pushed); }
        void OnReset()
        {
            latch.Raise(RideFeedbackEvents.Reset);                      // nothing is playing after a reset, so the loops must die
            latch.ObserveTick(rider.State, rider.GrabHeld, true);       // resynchronise the observation too: no gap spans a teleport
        }

        void OnTrickScored(string label, int pts) { latch.RaisePoints(RideFeedbackEvents.TrickScored, pts); }
        void OnBanked(int pts) { latch.RaisePoints(RideFeedbackEvents.PointsBanked, pts); }
        void OnLost(int pts) { latch.RaisePoints(RideFeedbackEvents.PointsLost, pts); }

        void FixedUpdate()
        {
            if (rider == null) return;
            if (body == null) body = rider.GetComponent<Rigidbody>();
            // Becomes gapOrigin in ReadRider; haveTickBody stays false until a Rigidbody is found.
            if (body != null) { tickBodyPosition = body.position; haveTickBody = true; }
            latch.ObserveTick(rider.State, rider.GrabHeld, false);
            lastTickCharge = rider.PopCharge01;
            lastTickSpeed = rider.Speed;
        }

        void Update()
        {
            if (run != null)
            {
                // Raised only on the transition into Results; lastMode is seeded in Start, so a
                // run already in Results at start raises nothing.
                if (run.Mode == RunMode.Results && lastMode != RunMode.Results) latch.Raise(RideFeedbackEvents.RunFinished);
                lastMode = run.Mode;
            }
            if (builtFrame != Time.frameCount) Build();
        }

        void Build()
        {
            long cost = FeedbackCost.Begin();
            BuildFrame();
            FeedbackCost.End(cost, FeedbackCost.Part.Source);
        }

        void BuildFrame()
        {
            builtFrame = Time.frameCount;
            if (rider == null) return;
            // A zero timeScale counts as paused; ReadRider then sets dt to 0.
            bool paused = Time.timeScale == 0f;
            // A set capture rate wins; otherwise unscaled time, so dt tracks real time under slow
            // motion.
            float dt = Time.captureDeltaTime > 0f ? Time.captureDeltaTime : Time.unscaledDeltaTime;
            var inp = ReadRider(paused, dt);
            latch.Take(paused, ref inp);
            // The bail speed is handed over only on a frame carrying Bailed, then reset so the
            // next bail starts from 0.
            if (inp.Has(RideFeedbackEvents.Bailed))
            {
                inp.bailSpeed = pendingBailSpeed;
                pendingBailSpeed = 0f;
            }
            current = inp;
        }

        /// <summary>
        /// railSpeed is nonzero only while grinding; elsewhere the rider's speed is not passed as
        /// rail speed.
        /// </summary>
        RideFeedbackInput ReadRider(bool paused, float dt) => new RideFeedbackInput
        {
            dt = paused ? 0f : dt,
            state = rider.State,
            signals = rider.Signals,
            position = rider.transform.position,
            velocity = rider.Velocity,
            heading = rider.Heading,
            surfaceNormal = rider.SurfaceNormal,
            forwardSpeed = rider.ForwardSpeed,
            brake = rider.Brake,
            grabHeld = rider.GrabHeld,
            paused = paused,
            railSpeed = rider.State == RideState.Grinding ? rider.Speed : 0f,
            grindSnow = rider.GrindSurface == GrindSurface.Snow,
            gapOrigin = tickBodyPosition,
            gapOriginValid = haveTickBody
        };
    }
}
