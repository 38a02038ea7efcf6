/*
 * Turns each step of ride input into a batch of snow, powder and spark particle emission requests,
 * using one random generator seeded from the tuning. Step is called once per frame. It clears the
 * request list and handles the reset and pause cases, then advances Time and builds a SnowFrame.
 * After that it runs the event bursts (landing, pop, push, bonk, bail) and the continuous streams
 * (edge spray, bail drag, grinding) in a fixed order. Continuous streams turn rates into whole
 * particle counts through per-stream fractional accumulators. Every particle passes through Add,
 * which shortens flake life to an estimated fall time and reserves a slot in that emitter's fixed
 * budget. Requests and RequestCount hold only the latest step's output, so they must be read after
 * Step and before the next call.
 */
using System;
using UnityEngine;

namespace NorvaLor.Feedback
{
/// <summary>
/// State carries over between Step calls: slot expiries, rate carries, and the previous ground and
/// contact points. One instance therefore follows one continuous stream of ride input, and Reset
/// starts it over.
/// </summary>
public sealed class SnowSprayModel
{
    /// <summary>
    /// Bonk counts before scaling by sprayAmount and rounding to the nearest whole number. For
    /// example, 16 at sprayAmount 0.7 gives (int)(11.2 + 0.5) = 11 flakes.
    /// </summary>
    public const int BonkFlakes = 16;

    public const int BonkPuffs = 6;

    /// <summary>
    /// Extra tree-shake particles, added on top of the bonk counts only when the bonk hits a tree.
    /// </summary>
    public const int TreeFlakes = 60;

    public const int TreePuffs = 12;

    /// <summary>
    /// Tree-shake snow starts inside a disk of TreeSnowRadius around the bonk point, at a height
    /// between TreeSnowLow and TreeSnowHigh above it.
    /// </summary>
    public const float TreeSnowLow = 1.1f;

    public const float TreeSnowHigh = 3.4f;

    public const float TreeSnowRadius = 1.4f;

    /// <summary>
    /// Height of a tree bonk point above its floor, used to limit flake fall time. BonkBurst also
    /// uses it as the upper bound of bonk flake life.
    /// </summary>
    public const float BonkPointHeight = 0.9f;

    private readonly SnowFeedbackTuning t;

    /// <summary>
    /// Every random draw goes through this generator, so adding or skipping a draw shifts the
    /// values that every later particle receives.
    /// </summary>
    private SnowRandom rng;

    /// <summary>
    /// One array per emitter, indexed by the emitter's integer value; the constructor fills indexes
    /// 0, 1 and 2 from the flake, powder and spark budgets. Each entry holds the Time when its slot
    /// frees, and an entry at or below Time counts as free.
    /// </summary>
    private readonly float[][] expiry = new float[3][];

    /// <summary>
    /// Per emitter, the slot index where the next Acquire search begins, so slots are reused
    /// round-robin.
    /// </summary>
    private readonly int[] cursor = new int[3];

    /// <summary>
    /// After a full scan finds no free slot, this holds the earliest expiry seen. Until Time
    /// reaches it, Acquire drops requests without scanning.
    /// </summary>
    private readonly float[] saturatedUntil = new float[3];

    /// <summary>
    /// Running totals per emitter. Reset does not clear these counters or the emitted counters.
    /// </summary>
    private readonly int[] dropped = new int[3];

    private readonly int[] emitted = new int[3];

    /// <summary>
    /// Clamped dt of the latest step that advanced Time; Acquire uses it to pad slot expiry.
    /// </summary>
    private float lastDt;

    /// <summary>
    /// Fractional particle carries for the continuous streams, updated by Take. Each one is left
    /// between 0 and 1 after a Take.
    /// </summary>
    private float accSheet;

    private float accPlume;

    private float accBrake;

    private float accTrail;

    private float accDust;

    private float accBailDrag;

    private float accSpark;

    /// <summary>
    /// Ground point of the previous step. While havePrev is true, PathPoint samples the segment
    /// from here to the current ground point.
    /// </summary>
    private Vector3 prevPos;

    private bool havePrev;

    /// <summary>
    /// Whether the board was on snow in the previous step; a pop that starts just after leaving the
    /// snow still gets its puff.
    /// </summary>
    private bool prevOnSnow;

    /// <summary>
    /// A bail seen in the air is held here, and its burst fires on the first step with ground
    /// contact.
    /// </summary>
    private bool pendingBail;

    /// <summary>
    /// Hysteresis state for BrakeSide; true selects the -1 side.
    /// </summary>
    private bool brakeToe;

    private float pendingBailSpeed;

    /// <summary>
    /// Contact weight in [0, 1] set by Contact. It is 0 when butter tracking is off or the weight
    /// is not positive, and any value above 0 pulls particle origins toward the contact patch.
    /// </summary>
    private float cw;

    /// <summary>
    /// Extent of the contact patch across the r axis, set by Contact.
    /// </summary>
    private float cAcross;

    private Vector3 cPoint;

    private Vector3 cAxis;

    /// <summary>
    /// Contact point of the previous step. It is only used when havePrevC shows that contact weight
    /// was positive in that step.
    /// </summary>
    private Vector3 prevCPoint;

    private bool havePrevC;

    /// <summary>
    /// Output buffer that each Step rewrites; only the first RequestCount entries are valid.
    /// Acquire refuses new particles once the buffer is full.
    /// </summary>
    public readonly SnowEmitRequest[] Requests = new SnowEmitRequest[1508];

    public int RequestCount { get; private set; }

    /// <summary>
    /// Simulated time, advanced only by steps that are unpaused and have positive dt. Slot expiries
    /// are compared against it, and Reset leaves it unchanged.
    /// </summary>
    public float Time { get; private set; }

    public SnowSprayModel(SnowFeedbackTuning tuning)
    {
        // A null tuning falls back to a default SnowFeedbackTuning, so t is never null afterwards.
        t = tuning ?? new SnowFeedbackTuning();
        rng = new SnowRandom(t.seed);
        int flakes = Mathf.Max(0, t.budgetFlakes);
        int powder = Mathf.Max(0, t.budgetPowder);
        int sparks = Mathf.Max(0, t.budgetSparks);
        int total = flakes + powder + sparks;
        // Budgets are scaled down proportionally when their sum exceeds 1500, with truncation. For
        // example, 1200, 600 and 200 give a scale of 0.75, which yields 900, 450 and 150.
        if (total > 1500)
        {
            float scale = 1500f / total;
            flakes = (int)(flakes * scale);
            powder = (int)(powder * scale);
            sparks = (int)(sparks * scale);
        }

        // A budget of zero leaves an empty array; Acquire then drops every particle for that
        // emitter.
        expiry[0] = new float[flakes];
        expiry[1] = new float[powder];
        expiry[2] = new float[sparks];
    }

    public int Budget(SprayEmitter e)
    {
        return expiry[(int)e].Length;
    }

    /// <summary>
    /// Counts the slots whose expiry is still ahead of Time, using the same test Acquire uses to
    /// find free slots.
    /// </summary>
    public int Alive(SprayEmitter e)
    {
        float[] slots = expiry[(int)e];
        int held = 0;
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] > Time)
            {
                held++;
            }
        }

        return held;
    }

    public int AliveTotal()
    {
        return Alive(SprayEmitter.Flakes) + Alive(SprayEmitter.Powder) + Alive(SprayEmitter.Sparks);
    }

    public int Dropped(SprayEmitter e)
    {
        return dropped[(int)e];
    }

    public int Emitted(SprayEmitter e)
    {
        return emitted[(int)e];
    }

    public void Reset()
    {
        // Zeroing expiries frees every slot, because Time is never negative. Rate carries, bail
        // and brake state, path history and contact history all restart as well.
        for (int i = 0; i < 3; i++)
        {
            Array.Clear(expiry[i], 0, expiry[i].Length);
            cursor[i] = 0;
            saturatedUntil[i] = 0f;
        }

        accSheet = (accPlume = (accBrake = (accTrail = (accDust = (accBailDrag = (accSpark = 0f))))));
        havePrev = false;
        prevOnSnow = (pendingBail = (brakeToe = false));
        pendingBailSpeed = 0f;
        RequestCount = 0;
        cw = 0f;
        havePrevC = false;
    }

    /// <summary>
    /// Requests is rebuilt from zero on every call, including the reset and pause early returns,
    /// which leave it empty.
    /// </summary>
    public void Step(in RideFeedbackInput inp)
    {
        RequestCount = 0;
        if (inp.Has(RideFeedbackEvents.Reset))
        {
            // After the reset, the current position becomes the path start, so the next step's
            // PathPoint samples from here.
            Reset();
            prevPos = inp.position;
            havePrev = true;
            return;
        }

        // Long frames are capped at maxStep. For example, with maxStep 0.05, a 0.2 s hitch
        // advances Time and the accumulators by only 0.05.
        float dt = Mathf.Min(inp.dt, t.maxStep);
        if (inp.paused || dt <= 0f)
        {
            // Paused or zero steps only move the path anchor. Time does not advance, so no slot
            // expires during a pause.
            prevPos = inp.position;
            havePrev = true;
            return;
        }

        Time += dt;
        lastDt = dt;
        SnowFrame fr = SnowFrame.From(inp, t.useGapAnchor != 0, t.gapSpreadMax);
        Vector3 ground = fr.ground;
        float moved = (ground - prevPos).magnitude;
        // A jump larger than expected travel breaks path sampling. For example, with
        // teleportDistance 1, speed 10 and dt 0.02, the limit is 1 + 2 × (0.2 + 0.1) = 1.6. Beyond
        // that, PathPoint uses the current point instead of spreading particles across the jump.
        if (havePrev && moved > t.teleportDistance + 2f * (fr.speed * dt + 0.1f))
        {
            havePrev = false;
        }

        SignalsView s = default(SignalsView);
        s.edge = inp.signals.edgeAngle;
        s.incl = inp.signals.inclination;
        s.skid = inp.signals.skidState;
        // Load is clamped to [0, loadCap] and brake to [0, 1] before they scale any rate.
        s.load = Mathf.Clamp(inp.signals.loadFactor, 0f, t.loadCap);
        s.contactAir = inp.signals.contactState == RideContactState.Air;
        s.brake = Mathf.Clamp01(inp.brake);
        // Snow emission needs the Normal or Buttering state and a contact state other than Air.
        bool onSnow = (inp.state == RideState.Normal || inp.state == RideState.Buttering) && !s.contactAir;
        bool hovering = onSnow && fr.Hovering(t.hoverGap, t.gapSpreadMax);
        // Contact must run before any emitter, because AtContact reads the cw, cPoint and cAxis
        // values it sets.
        Contact(inp, fr);
        if (inp.Has(RideFeedbackEvents.Landed))
        {
            LandingBurst(inp, fr, dt);
        }

        // A pop puffs only if the board was on snow last step, is on snow now, or landed this
        // step. Pops that end a rail are skipped.
        if (inp.Has(RideFeedbackEvents.Popped) && !inp.Has(RideFeedbackEvents.RailEnd) && (prevOnSnow || onSnow || inp.Has(RideFeedbackEvents.Landed)))
        {
            PopPuff(inp, fr, dt);
        }

        if (inp.Has(RideFeedbackEvents.Pushed))
        {
            PushScrape(inp, fr, dt);
        }

        if (inp.Has(RideFeedbackEvents.Bonked))
        {
            BonkBurst(inp, fr);
        }

        if (inp.Has(RideFeedbackEvents.Bailed))
        {
            pendingBail = true;
            // The bail speed from the input is used when positive; otherwise the current frame
            // speed is stored for the delayed burst.
            pendingBailSpeed = ((inp.bailSpeed > 0f) ? inp.bailSpeed : fr.speed);
        }

        if (pendingBail && !s.contactAir)
        {
            BailBurst(inp, fr, pendingBailSpeed);
            pendingBail = false;
        }

        // Slow, hovering or off-snow steps emit no edge spray. Their five carries are zeroed so
        // stale fractions do not add a particle on resume.
        if (onSnow && !hovering && fr.speed >= t.sprayMinSpeed)
        {
            EdgeSpray(inp, fr, s, dt);
        }
        else
        {
            accSheet = (accPlume = (accBrake = (accTrail = (accDust = 0f))));
        }

        if (!onSnow || s.skid != RideSkidState.Brake)
        {
            brakeToe = false;
        }

        if (inp.state == RideState.Bailed && !s.contactAir && fr.speed >= t.bailDragMinSpeed)
        {
            BailDrag(inp, fr, dt);
        }
        else
        {
            accBailDrag = 0f;
        }

        // Snow grinding and rail sparks share accSpark, and the carry is zeroed whenever the rider
        // is not grinding fast enough.
        if (inp.state == RideState.Grinding && inp.railSpeed >= t.sparkMinSpeed)
        {
            if (inp.grindSnow)
            {
                GrindSnow(inp, fr, dt);
            }
            else
            {
                RailSparks(inp, fr, dt);
            }
        }
        else
        {
            accSpark = 0f;
        }

        // History for the next step. havePrevC records whether this step had contact, so AtContact
        // interpolates between contact points only across consecutive contact steps.
        prevPos = ground;
        havePrev = true;
        prevOnSnow = onSnow;
        havePrevC = cw > 0f;
        prevCPoint = cPoint;
    }

    private void Contact(in RideFeedbackInput inp, in SnowFrame fr)
    {
        // Contact weight is zero unless butterTrack is set and the input weight is positive. A
        // zero weight skips the rest, leaving cPoint and cAxis stale but unused.
        cw = ((t.butterTrack != 0 && inp.contactWeight > 0f) ? Mathf.Clamp01(inp.contactWeight) : 0f);
        if (cw <= 0f)
        {
            return;
        }

        cPoint = inp.contactPoint;
        // Projects contactAlong onto the plane perpendicular to fr.n. If that leaves almost
        // nothing, fr.f is used as the axis.
        Vector3 flat = inp.contactAlong - Vector3.Dot(inp.contactAlong, fr.n) * fr.n;
        float magnitude = flat.magnitude;
        cAxis = ((magnitude > 0.0001f) ? (flat / magnitude) : fr.f);
        float cosTravel = Mathf.Abs(Vector3.Dot(cAxis, fr.t));
        float sinTravel = Mathf.Sqrt(Mathf.Max(0f, 1f - cosTravel * cosTravel));
        // Extent of the patch across the r axis. An axis along travel (cosTravel = 1) gives
        // butterPatchWidth, and an axis across travel (cosTravel = 0) gives butterPatchLength.
        cAcross = t.butterPatchLength * sinTravel + t.butterPatchWidth * cosTravel;
    }

    /// <summary>
    /// Pulls p toward a random point on the contact patch by weight cw. At cw 0.5 the result is
    /// halfway. The patch point lies on the lat side, scattered along cAxis, and is lifted by
    /// sprayLift.
    /// </summary>
    private Vector3 AtContact(Vector3 p, float lat, in SnowFrame fr)
    {
        if (cw <= 0f)
        {
            return p;
        }

        // With contact in the previous step, the patch centre is a random point between the last
        // and current contact points, which fills gaps at high speed.
        Vector3 to = ((havePrevC ? Vector3.Lerp(prevCPoint, cPoint, rng.Value()) : cPoint) + fr.r * (lat * 0.5f * cAcross) + cAxis * (rng.Range(-0.5f, 0.5f) * t.butterPatchLength) + fr.n * t.sprayLift);
        return Vector3.Lerp(p, to, cw);
    }

    /// <summary>
    /// Returns +1 or -1 for the side that spray leaves from, or 0 when neither test applies.
    /// Sideslip beyond slideSideSpeed wins and keeps its own sign. Otherwise an edge angle outside
    /// the deadband gives the opposite sign. Callers turn 0 into a random side for each particle.
    /// </summary>
    public static float SpraySide(float sideSlipVelocity, float edgeAngle, float slideSideSpeed, float edgeSideDeadband)
    {
        if (Mathf.Abs(sideSlipVelocity) > slideSideSpeed)
        {
            return (!(sideSlipVelocity > 0f)) ? (-1f) : 1f;
        }

        if (Mathf.Abs(edgeAngle) > edgeSideDeadband)
        {
            return (!(edgeAngle > 0f)) ? 1f : (-1f);
        }

        return 0f;
    }

    /// <summary>
    /// Hysteresis band around brakeToeLeanDeg. For example, with lean 10 and band 3, inclination
    /// above 13 sets brakeToe and below 7 clears it. Between those values the previous choice
    /// holds, so the side does not flicker.
    /// </summary>
    private float BrakeSide(float inclination)
    {
        if (inclination > t.brakeToeLeanDeg + t.brakeToeBandDeg)
        {
            brakeToe = true;
        }
        else if (inclination < t.brakeToeLeanDeg - t.brakeToeBandDeg)
        {
            brakeToe = false;
        }

        return brakeToe ? (-1f) : 1f;
    }

    private void EdgeSpray(in RideFeedbackInput inp, in SnowFrame fr, in SignalsView s, float dt)
    {
        bool braking = s.skid == RideSkidState.Brake;
        // BrakeSide applies only when braking with little sideslip; all other cases use SpraySide.
        float side = ((braking && Mathf.Abs(fr.vr) <= t.slideSideSpeed) ? BrakeSide(s.incl) : SpraySide(fr.vr, s.edge, t.slideSideSpeed, t.edgeSideDeadband));
        float load = s.load;
        float slip = Mathf.Abs(fr.vr);
        float halfLength = 0.5f * t.boardLength;
        // Braking with lean below brakeSheetMinLean counts as zero edge angle, which stops the
        // carve sheet.
        float edge = ((braking && Mathf.Abs(s.incl) < t.brakeSheetMinLean) ? 0f : Mathf.Abs(s.edge));
        // For example, carveRate 2, edge 30, deadband 10, speed 10 and load 1 give 2 × 20 × 10 =
        // 400 per second, capped at maxEdgeRate.
        float sheetRate = Mathf.Min(t.maxEdgeRate, t.carveRate * Mathf.Max(0f, edge - t.carveEdgeDeadband) * fr.speed * load);
        int count = Take(ref accSheet, sheetRate, dt);
        for (int i = 0; i < count; i++)
        {
            float lat = ((side != 0f) ? side : rng.Sign());
            // Particles start at a random point on this step's path, offset to the board edge on
            // the lat side and spread along the board by carveAlongShare.
            Vector3 p = PathPoint(fr.ground) + fr.r * (lat * 0.5f * t.boardWidth) + fr.f * (rng.Range(0f - t.carveAlongShare, t.carveAlongShare) * halfLength) + fr.n * t.sprayLift;
            p = AtContact(p, lat, in fr);
            float jitter = t.carveJitter;
            float sideSpeed = (t.carveSideSpeed + t.carveSideSpeedPerMs * fr.speed) * (1f + jitter * (2f * rng.Value() - 1f));
            float upSpeed = t.carveUpSpeed * (1f + jitter * (2f * rng.Value() - 1f));
            // The travel component is inheritVelocity reduced by backShare, so the sheet lags the
            // board.
            Vector3 vel = (t.inheritVelocity - t.backShare) * fr.speed * fr.t + fr.r * (lat * sideSpeed) + fr.n * upSpeed;
            Add(SprayEmitter.Flakes, SprayKind.EdgeSheet, p, vel, rng.Range(t.carveSizeMin, t.carveSizeMax), rng.Range(t.carveLifeMin, t.carveLifeMax), 1f, fr);
            Mist(p, vel, in fr);
        }

        // The plume stream runs only while sideslip is at least slideSideSpeed; below that its
        // carry is dropped.
        if (slip >= t.slideSideSpeed)
        {
            float plumeRate = Mathf.Min(t.maxEdgeRate, t.skidRate * slip * load);
            count = Take(ref accPlume, plumeRate, dt);
            for (int j = 0; j < count; j++)
            {
                Plume(inp, fr, side, slip, SprayKind.EdgePlume);
            }
        }
        else
        {
            accPlume = 0f;
        }

        if (s.brake > 0.05f)
        {
            float ploughRate = Mathf.Min(t.maxEdgeRate, t.brakeRate * s.brake * fr.speed * load);
            count = Take(ref accBrake, ploughRate, dt);
            for (int k = 0; k < count; k++)
            {
                // The plough speed input is never less than half of speed × brake. For example,
                // speed 8 and brake 0.5 give at least 2, even with no sideslip.
                Plume(inp, fr, side, Mathf.Max(slip, 0.5f * fr.speed * s.brake), SprayKind.BrakePlough);
            }
        }
        else
        {
            accBrake = 0f;
        }

        float endSign = fr.endSign;
        if (fr.speed > t.trailMinSpeed)
        {
            // Trail rate grows only with speed above trailMinSpeed, so it starts smoothly from
            // zero at the threshold.
            count = Take(ref accTrail, t.trailRate * (fr.speed - t.trailMinSpeed) * load, dt);
            for (int l = 0; l < count; l++)
            {
                TailFlake(inp, fr, endSign, SprayKind.Trail, 0.3f, 0.9f);
            }
        }
        else
        {
            accTrail = 0f;
        }

        if (fr.speed > t.dustMinSpeed)
        {
            count = Take(ref accDust, t.dustRate * fr.speed * load, dt);
            for (int m = 0; m < count; m++)
            {
                TailFlake(inp, fr, endSign, SprayKind.Dust, 0.15f, 0.5f);
            }
        }
        else
        {
            accDust = 0f;
        }
    }

    /// <summary>
    /// Shared by the sideslip plume and brake plough; only the kind and slip input differ.
    /// </summary>
    private void Plume(in RideFeedbackInput inp, in SnowFrame fr, float side, float slip, SprayKind kind)
    {
        float lat = ((side != 0f) ? side : rng.Sign());
        float halfLength = 0.5f * t.boardLength;
        Vector3 p = PathPoint(fr.ground) + fr.r * (lat * 0.5f * t.boardWidth) + fr.f * (rng.Range(-1f, 1f) * halfLength) + fr.n * t.sprayLift;
        p = AtContact(p, lat, in fr);
        float spread = rng.Range(0f - t.skidSpreadDeg, t.skidSpreadDeg) * (MathF.PI / 180f);
        Vector3 sideDir = fr.r * lat;
        // Turns the sideways direction by a random angle within ±skidSpreadDeg, in the plane of
        // sideDir and its cross product with fr.n.
        Vector3 direction = sideDir * Mathf.Cos(spread) + Vector3.Cross(fr.n, sideDir) * Mathf.Sin(spread);
        float sideSpeed = (t.skidSideSpeed + t.skidSideSpeedPerSlip * slip) * rng.Range(0.6f, 1.4f);
        float upSpeed = (t.skidUpSpeed + t.skidUpPerSlip * slip) * rng.Range(0.5f, 1.3f);
        Vector3 vel = t.inheritVelocity * fr.speed * fr.t + direction * sideSpeed + fr.n * upSpeed;
        Add(SprayEmitter.Flakes, kind, p, vel, rng.Range(t.skidSizeMin, t.skidSizeMax), rng.Range(t.skidLifeMin, t.skidLifeMax), 1f, fr);
        Mist(p, vel, in fr);
    }

    private void Mist(Vector3 p, Vector3 vel, in SnowFrame fr)
    {
        // Emits a mist particle with probability mistShare. A non-positive share returns before
        // drawing, so it consumes no random value.
        if (!(t.mistShare <= 0f) && !(rng.Value() >= t.mistShare))
        {
            Vector3 vel2 = vel * t.mistSpeedShare;
            Add(SprayEmitter.Powder, SprayKind.Mist, p + fr.n * 0.04f, vel2, rng.Range(t.mistSizeMin, t.mistSizeMax), rng.Range(t.mistLifeMin, t.mistLifeMax), rng.Range(t.mistAlphaMin, t.mistAlphaMax), in fr);
        }
    }

    private void TailFlake(in RideFeedbackInput inp, in SnowFrame fr, float endSign, SprayKind kind, float upMin, float upMax)
    {
        Vector3 p = PathPoint(fr.ground) + fr.f * (endSign * 0.45f * t.boardLength) + fr.r * (rng.Range(-0.5f, 0.5f) * t.boardWidth) + fr.n * t.sprayLift;
        // The guard matters for the random sequence: the rng.Range argument is drawn only when
        // contact weight is positive.
        if (cw > 0f)
        {
            p = AtContact(p, rng.Range(-1f, 1f), in fr);
        }

        // Tail flakes inherit half the usual travel velocity and rise between upMin and upMax.
        Vector3 vel = 0.5f * t.inheritVelocity * fr.speed * fr.t + fr.n * rng.Range(upMin, upMax) + fr.r * rng.Range(-0.4f, 0.4f);
        Add(SprayEmitter.Flakes, kind, p, vel, rng.Range(t.trailSizeMin, t.trailSizeMax), rng.Range(t.trailLifeMin, t.trailLifeMax), 1f, fr);
    }

    private void LandingBurst(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        float landingSpeed = inp.landingSpeed;
        if (landingSpeed < t.landingMinSpeed)
        {
            return;
        }

        // Sketchy landings multiply both counts by sketchyBoost after the speed-based count is
        // capped.
        float boost = ((inp.landingQuality == LandingQuality.Sketchy) ? t.sketchyBoost : 1f);
        int fanCount = (int)(Mathf.Min(t.fanMax, t.fanBase + t.fanPerSpeed * landingSpeed) * boost * t.sprayAmount + 0.5f);
        int cloudCount = (int)(Mathf.Min(t.cloudMax, t.cloudBase + t.cloudPerSpeed * landingSpeed) * boost * t.sprayAmount + 0.5f);
        float halfLength = 0.5f * t.boardLength;
        float halfAngle = t.fanHalfAngleDeg * (MathF.PI / 180f);
        for (int i = 0; i < fanCount; i++)
        {
            float angle = rng.Range(0f - halfAngle, halfAngle);
            Vector3 dir = fr.t * Mathf.Cos(angle) + fr.r * Mathf.Sin(angle);
            // The sideways offset has the sign of the fan angle, so each flake starts on the side
            // it flies toward.
            Vector3 p = fr.ground + fr.f * (rng.Range(-1f, 1f) * halfLength) + fr.r * (Mathf.Sign(angle) * rng.Value() * 0.5f * t.boardWidth) + fr.n * t.sprayLift;
            float outSpeed = (t.fanOutBase + t.fanOutPerSpeed * landingSpeed) * rng.Range(0.5f, 1.2f);
            float upSpeed = (t.fanUpBase + t.fanUpPerSpeed * landingSpeed) * rng.Range(0.4f, 1.1f);
            Vector3 vel = 0.75f * t.inheritVelocity * fr.speed * fr.t + dir * outSpeed + fr.n * upSpeed;
            Add(SprayEmitter.Flakes, SprayKind.LandingFan, p, vel, rng.Range(t.fanSizeMin, t.fanSizeMax), rng.Range(t.fanLifeMin, t.fanLifeMax), 1f, fr);
        }

        for (int j = 0; j < cloudCount; j++)
        {
            // The cloud spreads in all directions within the f and r plane; the fan stays inside
            // ±fanHalfAngleDeg around t.
            float angle = rng.Range(0f, MathF.PI * 2f);
            Vector3 dir = fr.f * Mathf.Cos(angle) + fr.r * Mathf.Sin(angle);
            Vector3 p = fr.ground + fr.f * rng.Range(-0.7f, 0.7f) + fr.r * rng.Range(-0.35f, 0.35f) + fr.n * 0.05f;
            Vector3 vel = 0.5f * t.inheritVelocity * fr.speed * fr.t + dir * rng.Range(t.cloudSpeedMin, t.cloudSpeedMax) + fr.n * rng.Range(t.cloudUpMin, t.cloudUpMax);
            Add(SprayEmitter.Powder, SprayKind.LandingCloud, p, vel, rng.Range(t.cloudSizeMin, t.cloudSizeMax), rng.Range(t.cloudLifeMin, t.cloudLifeMax), rng.Range(t.cloudAlphaMin, t.cloudAlphaMax), fr);
        }
    }

    private void PopPuff(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        // The count is popBase plus popPerStrength times strength clamped to [0, 1], then scaled
        // and rounded.
        int count = (int)((t.popBase + t.popPerStrength * Mathf.Clamp01(inp.popStrength)) * t.sprayAmount + 0.5f);
        for (int i = 0; i < count; i++)
        {
            Vector3 p = fr.ground + fr.back * (0.35f * t.boardLength) + fr.r * (rng.Range(-0.5f, 0.5f) * t.boardWidth) + fr.n * 0.05f;
            // The velocity subtracts a random backward push from the inherited travel, so the puff
            // trails behind the tail.
            Vector3 vel = 0.3f * t.inheritVelocity * fr.speed * fr.t - fr.t * rng.Range(0.5f, 1.5f) + fr.n * rng.Range(t.popUpMin, t.popUpMax) + fr.r * rng.Range(-0.4f, 0.4f);
            Add(SprayEmitter.Powder, SprayKind.Puff, p, vel, rng.Range(t.popSizeMin, t.popSizeMax), rng.Range(t.popLifeMin, t.popLifeMax), rng.Range(t.cloudAlphaMin, t.cloudAlphaMax), fr);
        }
    }

    private void BonkBurst(in RideFeedbackInput inp, in SnowFrame fr)
    {
        Vector3 bonkPoint = inp.bonkPoint;
        // A tree bonk places the floor BonkPointHeight below the bonk point. Otherwise the floor
        // is the ground, at least 0.3 below. For example, a bonk at y 5 over ground at 4.9 gives a
        // floor at 4.7.
        float height = ((!inp.bonkTree) ? Mathf.Max(0.3f, bonkPoint.y - fr.ground.y) : BonkPointHeight);
        float floorY = bonkPoint.y - height;
        int flakes = (int)(BonkFlakes * t.sprayAmount + 0.5f);
        int puffs = (int)(BonkPuffs * t.sprayAmount + 0.5f);
        for (int i = 0; i < flakes; i++)
        {
            float angle = rng.Range(0f, MathF.PI * 2f);
            Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 p = bonkPoint + dir * rng.Range(0f, 0.12f) + Vector3.up * rng.Range(0f, 0.05f);
            Vector3 vel = 0.25f * inp.velocity + dir * rng.Range(0.5f, 1.8f) + Vector3.up * rng.Range(0.6f, 2f);
            // The height above the floor is passed as the drop, so the fall-time clamp in Add
            // allows for the bonk's height.
            Add(SprayEmitter.Flakes, SprayKind.Bonk, p, vel, rng.Range(t.trailSizeMin, t.trailSizeMax) * 1.2f, rng.Range(0.5f, BonkPointHeight), 1f, fr, p.y - floorY);
        }

        for (int j = 0; j < puffs; j++)
        {
            Vector3 p2 = bonkPoint + new Vector3(rng.Range(-0.15f, 0.15f), rng.Range(-0.05f, 0.1f), rng.Range(-0.15f, 0.15f));
            Vector3 vel2 = 0.15f * inp.velocity + new Vector3(rng.Range(-0.4f, 0.4f), rng.Range(0.1f, 0.5f), rng.Range(-0.4f, 0.4f));
            Add(SprayEmitter.Powder, SprayKind.Bonk, p2, vel2, rng.Range(t.popSizeMin, t.popSizeMax), rng.Range(t.popLifeMin, t.popLifeMax), rng.Range(t.cloudAlphaMin, t.cloudAlphaMax), fr);
        }

        if (!inp.bonkTree)
        {
            return;
        }

        int treeFlakes = (int)(TreeFlakes * t.sprayAmount + 0.5f);
        int treePuffs = (int)(TreePuffs * t.sprayAmount + 0.5f);
        for (int k = 0; k < treeFlakes; k++)
        {
            float angle = rng.Range(0f, MathF.PI * 2f);
            // Taking the square root of a uniform value spreads the points evenly over the disk
            // area instead of bunching them at the centre.
            float radius = TreeSnowRadius * Mathf.Sqrt(rng.Value());
            Vector3 p3 = bonkPoint + new Vector3(Mathf.Cos(angle) * radius, rng.Range(TreeSnowLow, TreeSnowHigh), Mathf.Sin(angle) * radius);
            Vector3 vel3 = new Vector3(rng.Range(-0.3f, 0.3f), rng.Range(-1.2f, -0.2f), rng.Range(-0.3f, 0.3f));
            Add(SprayEmitter.Flakes, SprayKind.TreeShake, p3, vel3, rng.Range(t.trailSizeMin, t.trailSizeMax) * 1.4f, rng.Range(1f, 1.8f), 1f, fr, p3.y - floorY);
        }

        for (int l = 0; l < treePuffs; l++)
        {
            float angle = rng.Range(0f, MathF.PI * 2f);
            float radius = TreeSnowRadius * Mathf.Sqrt(rng.Value());
            Vector3 p4 = bonkPoint + new Vector3(Mathf.Cos(angle) * radius, rng.Range(TreeSnowLow, TreeSnowHigh), Mathf.Sin(angle) * radius);
            Vector3 vel4 = new Vector3(rng.Range(-0.25f, 0.25f), rng.Range(-1.1f, -0.5f), rng.Range(-0.25f, 0.25f));
            Add(SprayEmitter.Powder, SprayKind.TreeShake, p4, vel4, rng.Range(0.35f, 0.7f), rng.Range(1.2f, 2f), rng.Range(0.22f, 0.38f), fr);
        }
    }

    private void PushScrape(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        int count = (int)(t.pushCount * t.sprayAmount + 0.5f);
        for (int i = 0; i < count; i++)
        {
            // The scrape starts at the offsets pushSide and pushBack from the ground, jittered
            // slightly, and flies backward and up.
            Vector3 p = fr.ground + fr.r * (t.pushSide + rng.Range(-0.08f, 0.08f)) + fr.back * (t.pushBack + rng.Range(-0.15f, 0.15f)) + fr.n * t.sprayLift;
            Vector3 vel = fr.back * rng.Range(1.5f, 3.5f) + fr.n * rng.Range(0.8f, 2f) + fr.r * rng.Range(-0.5f, 1f);
            Add(SprayEmitter.Flakes, SprayKind.ForwardKick, p, vel, rng.Range(t.trailSizeMin, t.trailSizeMax), rng.Range(t.trailLifeMin, t.trailLifeMax), 1f, fr);
        }
    }

    private void BailBurst(in RideFeedbackInput inp, in SnowFrame fr, float speed)
    {
        // The count grows with the stored bail speed up to bailMax, then is scaled by sprayAmount
        // and rounded.
        int count = (int)(Mathf.Min(t.bailMax, t.bailBase + t.bailPerSpeed * speed) * t.sprayAmount + 0.5f);
        for (int i = 0; i < count; i++)
        {
            // Directions span ±140 degrees around travel, leaving a gap straight behind.
            float angle = rng.Range(-140f, 140f) * (MathF.PI / 180f);
            Vector3 dir = fr.t * Mathf.Cos(angle) + fr.r * Mathf.Sin(angle);
            Vector3 p = fr.ground + fr.n * 0.15f + fr.f * rng.Range(-0.4f, 0.4f) + fr.r * rng.Range(-0.3f, 0.3f);
            float outSpeed = (t.bailOut + t.bailOutPerSpeed * speed) * rng.Range(0.3f, 1.1f);
            float upSpeed = (t.bailUp + t.bailUpPerSpeed * speed) * rng.Range(0.3f, 1.1f);
            Vector3 vel = t.inheritVelocity * speed * fr.t + dir * outSpeed + fr.n * upSpeed;
            // A bailPowderShare fraction of the burst becomes slower, larger powder; the rest
            // become flakes.
            if (rng.Value() < t.bailPowderShare)
            {
                Add(SprayEmitter.Powder, SprayKind.Crash, p, vel * 0.5f, rng.Range(t.cloudSizeMin, t.cloudSizeMax) * 0.8f, rng.Range(t.cloudLifeMin, t.cloudLifeMax), rng.Range(t.cloudAlphaMin, t.cloudAlphaMax), fr);
            }
            else
            {
                Add(SprayEmitter.Flakes, SprayKind.Crash, p, vel, rng.Range(t.fanSizeMin, t.fanSizeMax * 1.2f), rng.Range(t.fanLifeMin, t.fanLifeMax), 1f, fr);
            }
        }
    }

    private void BailDrag(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        // The rate is proportional to speed, and roughly 40 percent of particles go to the powder
        // emitter.
        int count = Take(ref accBailDrag, t.bailDragRate * fr.speed, dt);
        for (int i = 0; i < count; i++)
        {
            Vector3 p = PathPoint(fr.ground) + fr.r * rng.Range(0f - t.bailDragHalfWidth, t.bailDragHalfWidth) + fr.f * rng.Range(-0.4f, 0.4f) + fr.n * 0.05f;
            Vector3 vel = 0.5f * t.inheritVelocity * fr.speed * fr.t + fr.r * rng.Range(-1.2f, 1.2f) + fr.n * rng.Range(0.6f, 1.8f);
            if (rng.Value() < 0.4f)
            {
                Add(SprayEmitter.Powder, SprayKind.BailDrag, p, vel * 0.6f, rng.Range(t.cloudSizeMin, t.cloudSizeMax) * 0.6f, rng.Range(t.cloudLifeMin, t.cloudLifeMax) * 0.8f, rng.Range(t.cloudAlphaMin, t.cloudAlphaMax) * 0.8f, fr);
            }
            else
            {
                Add(SprayEmitter.Flakes, SprayKind.BailDrag, p, vel, rng.Range(t.skidSizeMin, t.skidSizeMax), rng.Range(t.skidLifeMin, t.skidLifeMax), 1f, fr);
            }
        }
    }

    private void RailSparks(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        // Sparks start 0.45 board lengths behind the ground point and are thrown backward in
        // proportion to rail speed.
        int count = Take(ref accSpark, t.sparkRate * inp.railSpeed, dt);
        for (int i = 0; i < count; i++)
        {
            Vector3 p = PathPoint(fr.ground) - fr.t * (0.45f * t.boardLength) + fr.n * 0.03f;
            Vector3 vel = -fr.t * (t.sparkBack * inp.railSpeed * rng.Range(0.5f, 1.2f)) + fr.n * (t.sparkUp * rng.Range(0.4f, 1f)) + fr.r * (t.sparkSide * rng.Range(-1f, 1f));
            Add(SprayEmitter.Sparks, SprayKind.RailDown, p, vel, rng.Range(t.sparkSizeMin, t.sparkSizeMax), rng.Range(t.sparkLifeMin, t.sparkLifeMax), 1f, fr);
        }
    }

    private void GrindSnow(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        int count = Take(ref accSpark, t.sparkRate * inp.railSpeed, dt);
        for (int i = 0; i < count; i++)
        {
            // Snow grinding starts along the board from 0.4 lengths behind to 0.2 ahead, and
            // spreads sideways 1.6 times wider than sparks.
            Vector3 p = PathPoint(fr.ground) + fr.t * rng.Range(-0.4f, 0.2f) * t.boardLength + fr.n * 0.04f;
            Vector3 vel = -fr.t * (t.sparkBack * inp.railSpeed * rng.Range(0.3f, 0.9f)) + fr.n * (t.sparkUp * rng.Range(0.3f, 0.9f)) + fr.r * (1.6f * t.sparkSide * rng.Range(-1f, 1f));
            if (rng.Value() < 0.25f)
            {
                Add(SprayEmitter.Powder, SprayKind.GrindSnow, p, vel * 0.5f, rng.Range(t.cloudSizeMin, t.cloudSizeMax) * 0.5f, rng.Range(t.cloudLifeMin, t.cloudLifeMax) * 0.6f, rng.Range(t.cloudAlphaMin, t.cloudAlphaMax) * 0.7f, fr);
            }
            else
            {
                Add(SprayEmitter.Flakes, SprayKind.GrindSnow, p, vel, rng.Range(t.skidSizeMin, t.skidSizeMax), rng.Range(t.skidLifeMin, t.skidLifeMax), 1f, fr);
            }
        }
    }

    /// <summary>
    /// Adds rate × sprayAmount × dt and returns the whole part, keeping the fraction. For example,
    /// a carry of 0.4 with rate 30 and dt 0.05 becomes 1.9: 1 particle is emitted and 0.9 is kept.
    /// A negative rate adds nothing.
    /// </summary>
    private int Take(ref float acc, float rate, float dt)
    {
        acc += Mathf.Max(0f, rate * t.sprayAmount) * dt;
        int whole = (int)acc;
        acc -= whole;
        return whole;
    }

    private Vector3 PathPoint(Vector3 now)
    {
        // Lerping by a random fraction spreads emissions along the segment travelled this step
        // instead of clumping them at one point.
        return havePrev ? Vector3.Lerp(prevPos, now, rng.Value()) : now;
    }

    private void Add(SprayEmitter e, SprayKind kind, Vector3 pos, Vector3 vel, float size, float life, float alpha, in SnowFrame fr)
    {
        // Without an explicit drop, flakes fall only from sprayLift height.
        Add(e, kind, pos, vel, size, life, alpha, in fr, t.sprayLift);
    }

    private void Add(SprayEmitter e, SprayKind kind, Vector3 pos, Vector3 vel, float size, float life, float alpha, in SnowFrame fr, float drop)
    {
        float scaledLife = life * t.sprayLife;
        if (e == SprayEmitter.Flakes)
        {
            // Shortens flake life to the time needed to fall drop below the start. That time is
            // the positive root of drop + vn·s − g·s²/2 = 0. For example, g 10, vn 2 and drop 0.1
            // give (2 + √6) / 10 ≈ 0.445 s, which is then scaled by lifeGroundClamp. Life never
            // goes below 0.08.
            float gravity = Mathf.Max(0.5f, t.flakeGravity * Mathf.Max(0.3f, fr.n.y));
            float vn = Vector3.Dot(vel, fr.n);
            float fallTime = (vn + Mathf.Sqrt(vn * vn + 2f * gravity * Mathf.Max(0f, drop))) / gravity;
            scaledLife = Mathf.Max(0.08f, Mathf.Min(scaledLife, fallTime * t.lifeGroundClamp));
        }

        // A refused slot emits no request, and the refusal is counted in dropped.
        if (Acquire((int)e, scaledLife))
        {
            ref SnowEmitRequest req = ref Requests[RequestCount++];
            req.emitter = e;
            req.kind = kind;
            req.position = pos;
            req.velocity = vel;
            req.size = size * t.spraySize;
            req.life = scaledLife;
            req.alpha = alpha;
        }
    }

    /// <summary>
    /// Searches the emitter's slots circularly from its cursor, claiming the first free one. A full
    /// scan with nothing free records the earliest expiry for saturatedUntil.
    /// </summary>
    private bool Acquire(int e, float life)
    {
        float[] slots = expiry[e];
        int n = slots.Length;
        // A zero budget or a full request buffer drops the particle before any scan.
        if (n == 0 || RequestCount >= Requests.Length)
        {
            dropped[e]++;
            return false;
        }

        if (Time < saturatedUntil[e])
        {
            dropped[e]++;
            return false;
        }

        int start = cursor[e];
        float earliest = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            int slot = start + i;
            if (slot >= n)
            {
                slot -= n;
            }

            float expires = slots[slot];
            if (expires <= Time)
            {
                // The slot stays held for the particle's life plus at least one more step, the
                // larger of lastDt and 0.0167.
                slots[slot] = Time + life + Mathf.Max(lastDt, 0.0167f);
                cursor[e] = ((slot + 1 >= n) ? 0 : (slot + 1));
                emitted[e]++;
                return true;
            }

            if (expires < earliest)
            {
                earliest = expires;
            }
        }

        // Requests are refused until Time reaches the earliest expiry, which avoids a full scan
        // for each particle while the emitter is full.
        saturatedUntil[e] = earliest;
        dropped[e]++;
        return false;
    }

    /// <summary>
    /// Per-step snapshot of the ride signals, with load and brake already clamped.
    /// </summary>
    private struct SignalsView
    {
        public float edge;

        public float incl;

        public float load;

        public float brake;

        public RideSkidState skid;

        public bool contactAir;
    }
}
}
