using System;
using UnityEngine;

namespace NorvaLor.Feedback
{
public sealed class SnowSprayModel
{
    public const int BonkFlakes = 16;

    public const int BonkPuffs = 6;

    public const int TreeFlakes = 60;

    public const int TreePuffs = 12;

    public const float TreeSnowLow = 1.1f;

    public const float TreeSnowHigh = 3.4f;

    public const float TreeSnowRadius = 1.4f;

    public const float BonkPointHeight = 0.9f;

    private readonly SnowFeedbackTuning t;

    private SnowRandom rng;

    private readonly float[][] expiry = new float[3][];

    private readonly int[] cursor = new int[3];

    private readonly float[] saturatedUntil = new float[3];

    private readonly int[] dropped = new int[3];

    private readonly int[] emitted = new int[3];

    private float lastDt;

    private float accSheet;

    private float accPlume;

    private float accBrake;

    private float accTrail;

    private float accDust;

    private float accBailDrag;

    private float accSpark;

    private Vector3 prevPos;

    private bool havePrev;

    private bool prevOnSnow;

    private bool pendingBail;

    private bool brakeToe;

    private float pendingBailSpeed;

    private float cw;

    private float cAcross;

    private Vector3 cPoint;

    private Vector3 cAxis;

    private Vector3 prevCPoint;

    private bool havePrevC;

    public readonly SnowEmitRequest[] Requests = new SnowEmitRequest[1508];

    public int RequestCount { get; private set; }

    public float Time { get; private set; }

    public SnowSprayModel(SnowFeedbackTuning tuning)
    {
        t = tuning ?? new SnowFeedbackTuning();
        rng = new SnowRandom(t.seed);
        // Negative budgets count as zero, and an emitter with zero budget drops every request.
        int num = Mathf.Max(0, t.budgetFlakes);
        int num2 = Mathf.Max(0, t.budgetPowder);
        int num3 = Mathf.Max(0, t.budgetSparks);
        int num4 = num + num2 + num3;
        // Budgets are scaled down together so the total stays within 1500. Example: 1000/800/200
        // scales by 0.75 to 750/600/150. Truncation can leave the sum slightly under 1500.
        if (num4 > 1500)
        {
            float num5 = 1500f / (float)num4;
            num = (int)((float)num * num5);
            num2 = (int)((float)num2 * num5);
            num3 = (int)((float)num3 * num5);
        }

        expiry[0] = new float[num];
        expiry[1] = new float[num2];
        expiry[2] = new float[num3];
    }

    public int Budget(SprayEmitter e)
    {
        return expiry[(int)e].Length;
    }

    /// <summary>
    /// Counts slots still held, including the one-frame pad Acquire adds.
    /// </summary>
    public int Alive(SprayEmitter e)
    {
        float[] array = expiry[(int)e];
        int num = 0;
        for (int i = 0; i < array.Length; i++)
        {
            if (array[i] > Time)
            {
                num++;
            }
        }

        return num;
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

    /// <summary>
    /// Time, the random sequence and the emitted and dropped counters keep running. Zeroed expiries
    /// are below Time once it has advanced, so those slots read as free.
    /// </summary>
    public void Reset()
    {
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

    public void Step(in RideFeedbackInput inp)
    {
        // Requests holds only what this step emitted. It is cleared before any early return.
        RequestCount = 0;
        if (inp.Has(RideFeedbackEvents.Reset))
        {
            Reset();
            // Anchors the path start at the new position so the first step after a reset doesn't
            // interpolate from an old spot.
            prevPos = inp.position;
            havePrev = true;
            return;
        }

        // Large frame times are capped at maxStep so one long frame can't burst a huge count.
        float num = Mathf.Min(inp.dt, t.maxStep);
        if (inp.paused || num <= 0f)
        {
            // While paused, Time does not advance, but the anchor follows the rider. Spray after
            // the pause then doesn't smear across the distance moved.
            prevPos = inp.position;
            havePrev = true;
            return;
        }

        Time += num;
        lastDt = num;
        SnowFrame fr = SnowFrame.From(inp, t.useGapAnchor != 0, t.gapSpreadMax);
        Vector3 ground = fr.ground;
        float magnitude = (ground - prevPos).magnitude;
        // A jump well beyond what speed allows drops the path anchor, so PathPoint does not spread
        // spray along the jump. Example: speed 10 and dt 0.02 allow teleportDistance + 0.6.
        if (havePrev && magnitude > t.teleportDistance + 2f * (fr.speed * num + 0.1f))
        {
            havePrev = false;
        }

        SignalsView signalsView = default(SignalsView);
        signalsView.edge = inp.signals.edgeAngle;
        signalsView.incl = inp.signals.inclination;
        signalsView.skid = inp.signals.skidState;
        signalsView.load = Mathf.Clamp(inp.signals.loadFactor, 0f, t.loadCap);
        signalsView.contactAir = inp.signals.contactState == RideContactState.Air;
        signalsView.brake = Mathf.Clamp01(inp.brake);
        SignalsView s = signalsView;
        bool num2 = (inp.state == RideState.Normal || inp.state == RideState.Buttering) && !s.contactAir;
        bool flag = num2 && fr.Hovering(t.hoverGap, t.gapSpreadMax);
        // Contact must run before every emitter, since AtContact reads cw, cPoint and cAxis set
        // here.
        Contact(inp, fr);
        if (inp.Has(RideFeedbackEvents.Landed))
        {
            LandingBurst(inp, fr, num);
        }

        // A pop counts only from snow: on snow this step or the last, or landing this step. Pops
        // at a rail end make no puff.
        if (inp.Has(RideFeedbackEvents.Popped) && !inp.Has(RideFeedbackEvents.RailEnd) && (prevOnSnow || num2 || inp.Has(RideFeedbackEvents.Landed)))
        {
            PopPuff(inp, fr, num);
        }

        if (inp.Has(RideFeedbackEvents.Pushed))
        {
            PushScrape(inp, fr, num);
        }

        if (inp.Has(RideFeedbackEvents.Bonked))
        {
            BonkBurst(inp, fr);
        }

        // A bail is stored with its speed and fires on the first step not in the air. bailSpeed is
        // used when positive, otherwise the current speed.
        if (inp.Has(RideFeedbackEvents.Bailed))
        {
            pendingBail = true;
            pendingBailSpeed = ((inp.bailSpeed > 0f) ? inp.bailSpeed : fr.speed);
        }

        if (pendingBail && !s.contactAir)
        {
            BailBurst(inp, fr, pendingBailSpeed);
            pendingBail = false;
        }

        if (num2 && !flag && fr.speed >= t.sprayMinSpeed)
        {
            EdgeSpray(inp, fr, s, num);
        }
        else
        {
            // Leftover fractions are cleared when edge spray stops, so it doesn't restart with a
            // carried-over particle.
            accSheet = (accPlume = (accBrake = (accTrail = (accDust = 0f))));
        }

        if (!num2 || s.skid != RideSkidState.Brake)
        {
            // Toe/heel brake memory is kept only while braking on snow. After that the hysteresis
            // starts over.
            brakeToe = false;
        }

        if (inp.state == RideState.Bailed && !s.contactAir && fr.speed >= t.bailDragMinSpeed)
        {
            BailDrag(inp, fr, num);
        }
        else
        {
            accBailDrag = 0f;
        }

        // Rail sparks and grind snow share accSpark, so switching between them keeps the carried
        // fraction.
        if (inp.state == RideState.Grinding && inp.railSpeed >= t.sparkMinSpeed)
        {
            if (inp.grindSnow)
            {
                GrindSnow(inp, fr, num);
            }
            else
            {
                RailSparks(inp, fr, num);
            }
        }
        else
        {
            accSpark = 0f;
        }

        prevPos = ground;
        havePrev = true;
        prevOnSnow = num2;
        // The contact point is interpolated next step only if it was valid this step.
        havePrevC = cw > 0f;
        prevCPoint = cPoint;
    }

    private void Contact(in RideFeedbackInput inp, in SnowFrame fr)
    {
        // Contact tracking is off unless butterTrack is set. The weight is clamped to 0..1 and
        // later blends spawn points toward the contact patch.
        cw = ((t.butterTrack != 0 && inp.contactWeight > 0f) ? Mathf.Clamp01(inp.contactWeight) : 0f);
        if (cw <= 0f)
        {
            return;
        }

        cPoint = inp.contactPoint;
        // contactAlong is projected onto the ground plane. If it is nearly along the normal, the
        // frame's forward axis is used instead.
        Vector3 vector = inp.contactAlong - Vector3.Dot(inp.contactAlong, fr.n) * fr.n;
        float magnitude = vector.magnitude;
        cAxis = ((magnitude > 0.0001f) ? (vector / magnitude) : fr.f);
        float num = Mathf.Abs(Vector3.Dot(cAxis, fr.t));
        float num2 = Mathf.Sqrt(Mathf.Max(0f, 1f - num * num));
        // Extent of the patch across the r axis. An axis along travel (num = 1) gives
        // butterPatchWidth, and an axis across travel (num = 0) gives butterPatchLength.
        cAcross = t.butterPatchLength * num2 + t.butterPatchWidth * num;
    }

    private Vector3 AtContact(Vector3 p, float lat, in SnowFrame fr)
    {
        if (cw <= 0f)
        {
            return p;
        }

        // With a previous contact, the point is picked at random along the segment moved this
        // step. lat of -1..1 maps to half of cAcross.
        Vector3 to = ((havePrevC ? Vector3.Lerp(prevCPoint, cPoint, rng.Value()) : cPoint) + fr.r * (lat * 0.5f * cAcross) + cAxis * (rng.Range(-0.5f, 0.5f) * t.butterPatchLength) + fr.n * t.sprayLift);
        return Vector3.Lerp(p, to, cw);
    }

    /// <summary>
    /// Returns the sign of the side slip when sliding faster than slideSideSpeed. Otherwise it
    /// returns the opposite sign of the edge angle beyond the deadband, else 0. Callers pick a
    /// random side for 0.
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
    /// Hysteresis around brakeToeLeanDeg with a band of plus or minus brakeToeBandDeg. Inside the
    /// band the previous side is kept, so it doesn't flicker. Returns -1 for toe and 1 otherwise.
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
        bool flag = s.skid == RideSkidState.Brake;
        // BrakeSide is used only when braking with little side slip. Real sliding follows
        // SpraySide.
        float num = ((flag && Mathf.Abs(fr.vr) <= t.slideSideSpeed) ? BrakeSide(s.incl) : SpraySide(fr.vr, s.edge, t.slideSideSpeed, t.edgeSideDeadband));
        float load = s.load;
        float num2 = Mathf.Abs(fr.vr);
        float num3 = 0.5f * t.boardLength;
        // Braking with little lean makes no edge sheet.
        float num4 = ((flag && Mathf.Abs(s.incl) < t.brakeSheetMinLean) ? 0f : Mathf.Abs(s.edge));
        // Grows with edge beyond the deadband, speed and load, capped at maxEdgeRate. Example:
        // rate 2, edge 30, deadband 10, speed 10 and load 1 give 400 before the cap.
        float num5 = Mathf.Min(t.maxEdgeRate, t.carveRate * Mathf.Max(0f, num4 - t.carveEdgeDeadband) * fr.speed * load);
        int num6 = Take(ref accSheet, num5, dt);
        for (int i = 0; i < num6; i++)
        {
            float num7 = ((num != 0f) ? num : rng.Sign());
            Vector3 vector = PathPoint(fr.ground) + fr.r * (num7 * 0.5f * t.boardWidth) + fr.f * (rng.Range(0f - t.carveAlongShare, t.carveAlongShare) * num3) + fr.n * t.sprayLift;
            vector = AtContact(vector, num7, in fr);
            float num8 = t.carveJitter;
            float num9 = (t.carveSideSpeed + t.carveSideSpeedPerMs * fr.speed) * (1f + num8 * (2f * rng.Value() - 1f));
            float num10 = t.carveUpSpeed * (1f + num8 * (2f * rng.Value() - 1f));
            Vector3 vel = (t.inheritVelocity - t.backShare) * fr.speed * fr.t + fr.r * (num7 * num9) + fr.n * num10;
            Add(SprayEmitter.Flakes, SprayKind.EdgeSheet, vector, vel, rng.Range(t.carveSizeMin, t.carveSizeMax), rng.Range(t.carveLifeMin, t.carveLifeMax), 1f, fr);
            Mist(vector, vel, in fr);
        }

        if (num2 >= t.slideSideSpeed)
        {
            float num11 = Mathf.Min(t.maxEdgeRate, t.skidRate * num2 * load);
            num6 = Take(ref accPlume, num11, dt);
            for (int j = 0; j < num6; j++)
            {
                Plume(inp, fr, num, num2, SprayKind.EdgePlume);
            }
        }
        else
        {
            accPlume = 0f;
        }

        if (s.brake > 0.05f)
        {
            float num12 = Mathf.Min(t.maxEdgeRate, t.brakeRate * s.brake * fr.speed * load);
            num6 = Take(ref accBrake, num12, dt);
            for (int k = 0; k < num6; k++)
            {
                // Brake plough slip is at least half the speed scaled by brake, so it sprays even
                // without side slip.
                Plume(inp, fr, num, Mathf.Max(num2, 0.5f * fr.speed * s.brake), SprayKind.BrakePlough);
            }
        }
        else
        {
            accBrake = 0f;
        }

        float endSign = fr.endSign;
        if (fr.speed > t.trailMinSpeed)
        {
            // The trail rate rises from zero at trailMinSpeed, so it doesn't jump on when that
            // speed is crossed.
            num6 = Take(ref accTrail, t.trailRate * (fr.speed - t.trailMinSpeed) * load, dt);
            for (int l = 0; l < num6; l++)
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
            num6 = Take(ref accDust, t.dustRate * fr.speed * load, dt);
            for (int m = 0; m < num6; m++)
            {
                TailFlake(inp, fr, endSign, SprayKind.Dust, 0.15f, 0.5f);
            }
        }
        else
        {
            accDust = 0f;
        }
    }

    private void Plume(in RideFeedbackInput inp, in SnowFrame fr, float side, float slip, SprayKind kind)
    {
        float num = ((side != 0f) ? side : rng.Sign());
        float num2 = 0.5f * t.boardLength;
        Vector3 vector = PathPoint(fr.ground) + fr.r * (num * 0.5f * t.boardWidth) + fr.f * (rng.Range(-1f, 1f) * num2) + fr.n * t.sprayLift;
        vector = AtContact(vector, num, in fr);
        float num3 = rng.Range(0f - t.skidSpreadDeg, t.skidSpreadDeg) * (MathF.PI / 180f);
        Vector3 vector2 = fr.r * num;
        Vector3 direction = vector2 * Mathf.Cos(num3) + Vector3.Cross(fr.n, vector2) * Mathf.Sin(num3);
        float num4 = (t.skidSideSpeed + t.skidSideSpeedPerSlip * slip) * rng.Range(0.6f, 1.4f);
        float num5 = (t.skidUpSpeed + t.skidUpPerSlip * slip) * rng.Range(0.5f, 1.3f);
        Vector3 vel = t.inheritVelocity * fr.speed * fr.t + direction * num4 + fr.n * num5;
        Add(SprayEmitter.Flakes, kind, vector, vel, rng.Range(t.skidSizeMin, t.skidSizeMax), rng.Range(t.skidLifeMin, t.skidLifeMax), 1f, fr);
        Mist(vector, vel, in fr);
    }

    private void Mist(Vector3 p, Vector3 vel, in SnowFrame fr)
    {
        // Each call adds a mist puff with probability mistShare. A share of 0 or less never adds
        // one.
        if (!(t.mistShare <= 0f) && !(rng.Value() >= t.mistShare))
        {
            Vector3 vel2 = vel * t.mistSpeedShare;
            Add(SprayEmitter.Powder, SprayKind.Mist, p + fr.n * 0.04f, vel2, rng.Range(t.mistSizeMin, t.mistSizeMax), rng.Range(t.mistLifeMin, t.mistLifeMax), rng.Range(t.mistAlphaMin, t.mistAlphaMax), in fr);
        }
    }

    private void TailFlake(in RideFeedbackInput inp, in SnowFrame fr, float endSign, SprayKind kind, float upMin, float upMax)
    {
        Vector3 vector = PathPoint(fr.ground) + fr.f * (endSign * 0.45f * t.boardLength) + fr.r * (rng.Range(-0.5f, 0.5f) * t.boardWidth) + fr.n * t.sprayLift;
        if (cw > 0f)
        {
            vector = AtContact(vector, rng.Range(-1f, 1f), in fr);
        }

        Vector3 vel = 0.5f * t.inheritVelocity * fr.speed * fr.t + fr.n * rng.Range(upMin, upMax) + fr.r * rng.Range(-0.4f, 0.4f);
        Add(SprayEmitter.Flakes, kind, vector, vel, rng.Range(t.trailSizeMin, t.trailSizeMax), rng.Range(t.trailLifeMin, t.trailLifeMax), 1f, fr);
    }

    private void LandingBurst(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        float landingSpeed = inp.landingSpeed;
        if (landingSpeed < t.landingMinSpeed)
        {
            return;
        }

        float num = ((inp.landingQuality == LandingQuality.Sketchy) ? t.sketchyBoost : 1f);
        // Counts round to nearest (+0.5). Sketchy landings multiply by sketchyBoost after the
        // fanMax cap, so they can exceed it.
        int num2 = (int)(Mathf.Min(t.fanMax, t.fanBase + t.fanPerSpeed * landingSpeed) * num * t.sprayAmount + 0.5f);
        int num3 = (int)(Mathf.Min(t.cloudMax, t.cloudBase + t.cloudPerSpeed * landingSpeed) * num * t.sprayAmount + 0.5f);
        float num4 = 0.5f * t.boardLength;
        float num5 = t.fanHalfAngleDeg * (MathF.PI / 180f);
        for (int i = 0; i < num2; i++)
        {
            float num6 = rng.Range(0f - num5, num5);
            Vector3 vector = fr.t * Mathf.Cos(num6) + fr.r * Mathf.Sin(num6);
            // The side offset takes the sign of the fan angle, so each flake starts on the side it
            // flies toward.
            Vector3 vector2 = fr.ground + fr.f * (rng.Range(-1f, 1f) * num4) + fr.r * (Mathf.Sign(num6) * rng.Value() * 0.5f * t.boardWidth) + fr.n * t.sprayLift;
            float num7 = (t.fanOutBase + t.fanOutPerSpeed * landingSpeed) * rng.Range(0.5f, 1.2f);
            float num8 = (t.fanUpBase + t.fanUpPerSpeed * landingSpeed) * rng.Range(0.4f, 1.1f);
            Vector3 vel = 0.75f * t.inheritVelocity * fr.speed * fr.t + vector * num7 + fr.n * num8;
            Add(SprayEmitter.Flakes, SprayKind.LandingFan, vector2, vel, rng.Range(t.fanSizeMin, t.fanSizeMax), rng.Range(t.fanLifeMin, t.fanLifeMax), 1f, fr);
        }

        for (int j = 0; j < num3; j++)
        {
            float num9 = rng.Range(0f, MathF.PI * 2f);
            Vector3 vector3 = fr.f * Mathf.Cos(num9) + fr.r * Mathf.Sin(num9);
            Vector3 vector4 = fr.ground + fr.f * rng.Range(-0.7f, 0.7f) + fr.r * rng.Range(-0.35f, 0.35f) + fr.n * 0.05f;
            Vector3 vel = 0.5f * t.inheritVelocity * fr.speed * fr.t + vector3 * rng.Range(t.cloudSpeedMin, t.cloudSpeedMax) + fr.n * rng.Range(t.cloudUpMin, t.cloudUpMax);
            Add(SprayEmitter.Powder, SprayKind.LandingCloud, vector4, vel, rng.Range(t.cloudSizeMin, t.cloudSizeMax), rng.Range(t.cloudLifeMin, t.cloudLifeMax), rng.Range(t.cloudAlphaMin, t.cloudAlphaMax), fr);
        }
    }

    private void PopPuff(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        int num = (int)((t.popBase + t.popPerStrength * Mathf.Clamp01(inp.popStrength)) * t.sprayAmount + 0.5f);
        for (int i = 0; i < num; i++)
        {
            // Puffs start behind the board and drift back against travel.
            Vector3 vector = fr.ground + fr.back * (0.35f * t.boardLength) + fr.r * (rng.Range(-0.5f, 0.5f) * t.boardWidth) + fr.n * 0.05f;
            Vector3 vel = 0.3f * t.inheritVelocity * fr.speed * fr.t - fr.t * rng.Range(0.5f, 1.5f) + fr.n * rng.Range(t.popUpMin, t.popUpMax) + fr.r * rng.Range(-0.4f, 0.4f);
            Add(SprayEmitter.Powder, SprayKind.Puff, vector, vel, rng.Range(t.popSizeMin, t.popSizeMax), rng.Range(t.popLifeMin, t.popLifeMax), rng.Range(t.cloudAlphaMin, t.cloudAlphaMax), fr);
        }
    }

    private void BonkBurst(in RideFeedbackInput inp, in SnowFrame fr)
    {
        Vector3 bonkPoint = inp.bonkPoint;
        // For objects, the fall reference is the bonk point's height above ground, at least 0.3.
        // For trees it is the fixed BonkPointHeight.
        float num = ((!inp.bonkTree) ? Mathf.Max(0.3f, bonkPoint.y - fr.ground.y) : BonkPointHeight);
        float num2 = bonkPoint.y - num;
        // These counts equal BonkFlakes and BonkPuffs scaled by sprayAmount.
        int num3 = (int)(16f * t.sprayAmount + 0.5f);
        int num4 = (int)(6f * t.sprayAmount + 0.5f);
        for (int i = 0; i < num3; i++)
        {
            float num5 = rng.Range(0f, MathF.PI * 2f);
            Vector3 vector = new Vector3(Mathf.Cos(num5), 0f, Mathf.Sin(num5));
            Vector3 p = bonkPoint + vector * rng.Range(0f, 0.12f) + Vector3.up * rng.Range(0f, 0.05f);
            Vector3 vel = 0.25f * inp.velocity + vector * rng.Range(0.5f, 1.8f) + Vector3.up * rng.Range(0.6f, 2f);
            Add(SprayEmitter.Flakes, SprayKind.Bonk, p, vel, rng.Range(t.trailSizeMin, t.trailSizeMax) * 1.2f, rng.Range(0.5f, BonkPointHeight), 1f, fr, p.y - num2);
        }

        for (int j = 0; j < num4; j++)
        {
            Vector3 p2 = bonkPoint + new Vector3(rng.Range(-0.15f, 0.15f), rng.Range(-0.05f, 0.1f), rng.Range(-0.15f, 0.15f));
            Vector3 vel2 = 0.15f * inp.velocity + new Vector3(rng.Range(-0.4f, 0.4f), rng.Range(0.1f, 0.5f), rng.Range(-0.4f, 0.4f));
            Add(SprayEmitter.Powder, SprayKind.Bonk, p2, vel2, rng.Range(t.popSizeMin, t.popSizeMax), rng.Range(t.popLifeMin, t.popLifeMax), rng.Range(t.cloudAlphaMin, t.cloudAlphaMax), fr);
        }

        if (!inp.bonkTree)
        {
            return;
        }

        int num6 = (int)(60f * t.sprayAmount + 0.5f);
        int num7 = (int)(12f * t.sprayAmount + 0.5f);
        for (int k = 0; k < num6; k++)
        {
            float num8 = rng.Range(0f, MathF.PI * 2f);
            // The square root of a uniform value spreads points evenly over the disc of radius
            // TreeSnowRadius instead of bunching at the centre.
            float num9 = 1.4f * Mathf.Sqrt(rng.Value());
            // Tree snow starts between TreeSnowLow and TreeSnowHigh above the bonk point and falls
            // downward.
            Vector3 p3 = bonkPoint + new Vector3(Mathf.Cos(num8) * num9, rng.Range(1.1f, 3.4f), Mathf.Sin(num8) * num9);
            Vector3 vel3 = new Vector3(rng.Range(-0.3f, 0.3f), rng.Range(-1.2f, -0.2f), rng.Range(-0.3f, 0.3f));
            Add(SprayEmitter.Flakes, SprayKind.TreeShake, p3, vel3, rng.Range(t.trailSizeMin, t.trailSizeMax) * 1.4f, rng.Range(1f, 1.8f), 1f, fr, p3.y - num2);
        }

        for (int l = 0; l < num7; l++)
        {
            float num10 = rng.Range(0f, MathF.PI * 2f);
            float num11 = 1.4f * Mathf.Sqrt(rng.Value());
            Vector3 p4 = bonkPoint + new Vector3(Mathf.Cos(num10) * num11, rng.Range(1.1f, 3.4f), Mathf.Sin(num10) * num11);
            Vector3 vel4 = new Vector3(rng.Range(-0.25f, 0.25f), rng.Range(-1.1f, -0.5f), rng.Range(-0.25f, 0.25f));
            Add(SprayEmitter.Powder, SprayKind.TreeShake, p4, vel4, rng.Range(0.35f, 0.7f), rng.Range(1.2f, 2f), rng.Range(0.22f, 0.38f), fr);
        }
    }

    private void PushScrape(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        int num = (int)(t.pushCount * t.sprayAmount + 0.5f);
        for (int i = 0; i < num; i++)
        {
            Vector3 p = fr.ground + fr.r * (t.pushSide + rng.Range(-0.08f, 0.08f)) + fr.back * (t.pushBack + rng.Range(-0.15f, 0.15f)) + fr.n * t.sprayLift;
            Vector3 vel = fr.back * rng.Range(1.5f, 3.5f) + fr.n * rng.Range(0.8f, 2f) + fr.r * rng.Range(-0.5f, 1f);
            Add(SprayEmitter.Flakes, SprayKind.ForwardKick, p, vel, rng.Range(t.trailSizeMin, t.trailSizeMax), rng.Range(t.trailLifeMin, t.trailLifeMax), 1f, fr);
        }
    }

    private void BailBurst(in RideFeedbackInput inp, in SnowFrame fr, float speed)
    {
        int num = (int)(Mathf.Min(t.bailMax, t.bailBase + t.bailPerSpeed * speed) * t.sprayAmount + 0.5f);
        for (int i = 0; i < num; i++)
        {
            float num2 = rng.Range(-140f, 140f) * (MathF.PI / 180f);
            Vector3 vector = fr.t * Mathf.Cos(num2) + fr.r * Mathf.Sin(num2);
            Vector3 vector2 = fr.ground + fr.n * 0.15f + fr.f * rng.Range(-0.4f, 0.4f) + fr.r * rng.Range(-0.3f, 0.3f);
            float num3 = (t.bailOut + t.bailOutPerSpeed * speed) * rng.Range(0.3f, 1.1f);
            float num4 = (t.bailUp + t.bailUpPerSpeed * speed) * rng.Range(0.3f, 1.1f);
            Vector3 vel = t.inheritVelocity * speed * fr.t + vector * num3 + fr.n * num4;
            if (rng.Value() < t.bailPowderShare)
            {
                Add(SprayEmitter.Powder, SprayKind.Crash, vector2, vel * 0.5f, rng.Range(t.cloudSizeMin, t.cloudSizeMax) * 0.8f, rng.Range(t.cloudLifeMin, t.cloudLifeMax), rng.Range(t.cloudAlphaMin, t.cloudAlphaMax), fr);
            }
            else
            {
                Add(SprayEmitter.Flakes, SprayKind.Crash, vector2, vel, rng.Range(t.fanSizeMin, t.fanSizeMax * 1.2f), rng.Range(t.fanLifeMin, t.fanLifeMax), 1f, fr);
            }
        }
    }

    private void BailDrag(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        int num = Take(ref accBailDrag, t.bailDragRate * fr.speed, dt);
        for (int i = 0; i < num; i++)
        {
            Vector3 vector = PathPoint(fr.ground) + fr.r * rng.Range(0f - t.bailDragHalfWidth, t.bailDragHalfWidth) + fr.f * rng.Range(-0.4f, 0.4f) + fr.n * 0.05f;
            Vector3 vel = 0.5f * t.inheritVelocity * fr.speed * fr.t + fr.r * rng.Range(-1.2f, 1.2f) + fr.n * rng.Range(0.6f, 1.8f);
            if (rng.Value() < 0.4f)
            {
                Add(SprayEmitter.Powder, SprayKind.BailDrag, vector, vel * 0.6f, rng.Range(t.cloudSizeMin, t.cloudSizeMax) * 0.6f, rng.Range(t.cloudLifeMin, t.cloudLifeMax) * 0.8f, rng.Range(t.cloudAlphaMin, t.cloudAlphaMax) * 0.8f, fr);
            }
            else
            {
                Add(SprayEmitter.Flakes, SprayKind.BailDrag, vector, vel, rng.Range(t.skidSizeMin, t.skidSizeMax), rng.Range(t.skidLifeMin, t.skidLifeMax), 1f, fr);
            }
        }
    }

    private void RailSparks(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        int num = Take(ref accSpark, t.sparkRate * inp.railSpeed, dt);
        for (int i = 0; i < num; i++)
        {
            Vector3 p = PathPoint(fr.ground) - fr.t * (0.45f * t.boardLength) + fr.n * 0.03f;
            Vector3 vel = -fr.t * (t.sparkBack * inp.railSpeed * rng.Range(0.5f, 1.2f)) + fr.n * (t.sparkUp * rng.Range(0.4f, 1f)) + fr.r * (t.sparkSide * rng.Range(-1f, 1f));
            Add(SprayEmitter.Sparks, SprayKind.RailDown, p, vel, rng.Range(t.sparkSizeMin, t.sparkSizeMax), rng.Range(t.sparkLifeMin, t.sparkLifeMax), 1f, fr);
        }
    }

    private void GrindSnow(in RideFeedbackInput inp, in SnowFrame fr, float dt)
    {
        int num = Take(ref accSpark, t.sparkRate * inp.railSpeed, dt);
        for (int i = 0; i < num; i++)
        {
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
    /// Turns a per-second rate into whole particles for this step and carries the fraction over.
    /// Example: a rate of 30 at dt 0.016 adds 0.48, which gives one particle about every other
    /// step. A negative rate adds nothing.
    /// </summary>
    private int Take(ref float acc, float rate, float dt)
    {
        acc += Mathf.Max(0f, rate * t.sprayAmount) * dt;
        int num = (int)acc;
        acc -= num;
        return num;
    }

    private Vector3 PathPoint(Vector3 now)
    {
        // Picks a random point along the path moved this step, so steady spray stays even at low
        // frame rates.
        return havePrev ? Vector3.Lerp(prevPos, now, rng.Value()) : now;
    }

    private void Add(SprayEmitter e, SprayKind kind, Vector3 pos, Vector3 vel, float size, float life, float alpha, in SnowFrame fr)
    {
        Add(e, kind, pos, vel, size, life, alpha, in fr, t.sprayLift);
    }

    /// <summary>
    /// drop is how far below the spawn point the flake may fall before its life is cut short. The
    /// overload without it uses sprayLift.
    /// </summary>
    private void Add(SprayEmitter e, SprayKind kind, Vector3 pos, Vector3 vel, float size, float life, float alpha, in SnowFrame fr, float drop)
    {
        float num = life * t.sprayLife;
        if (e == SprayEmitter.Flakes)
        {
            // Only flakes get their life clipped to the time they take to fall back. Gravity is
            // scaled by how level the ground is (n.y, floored at 0.3), and is never below 0.5.
            float num2 = Mathf.Max(0.5f, t.flakeGravity * Mathf.Max(0.3f, fr.n.y));
            float num3 = Vector3.Dot(vel, fr.n);
            // Positive root of drop + v*t - g*t*t/2 = 0. Example: v = 2, g = 10, drop = 0.1 gives
            // (2 + sqrt(4 + 2)) / 10, about 0.45 s.
            float num4 = (num3 + Mathf.Sqrt(num3 * num3 + 2f * num2 * Mathf.Max(0f, drop))) / num2;
            // The result is never shorter than 0.08 s, even when the flake starts moving into the
            // ground.
            num = Mathf.Max(0.08f, Mathf.Min(num, num4 * t.lifeGroundClamp));
        }

        if (Acquire((int)e, num))
        {
            // RequestCount is checked against Requests.Length in Acquire before this write, so the
            // index stays in range.
            ref SnowEmitRequest reference = ref Requests[RequestCount++];
            reference.emitter = e;
            reference.kind = kind;
            reference.position = pos;
            reference.velocity = vel;
            reference.size = size * t.spraySize;
            reference.life = num;
            reference.alpha = alpha;
        }
    }

    /// <summary>
    /// Claims a slot in the emitter's ring of expiry times. A slot is free once its expiry is at or
    /// before Time. Returns false and counts a drop when the emitter has no budget, the shared
    /// Requests array is full, or the emitter is saturated.
    /// </summary>
    private bool Acquire(int e, float life)
    {
        float[] array = expiry[e];
        int num = array.Length;
        if (num == 0 || RequestCount >= Requests.Length)
        {
            dropped[e]++;
            return false;
        }

        // While saturated, requests are dropped without scanning, until the earliest known expiry
        // passes.
        if (Time < saturatedUntil[e])
        {
            dropped[e]++;
            return false;
        }

        int num2 = cursor[e];
        float num3 = float.MaxValue;
        for (int i = 0; i < num; i++)
        {
            int num4 = num2 + i;
            if (num4 >= num)
            {
                num4 -= num;
            }

            float num5 = array[num4];
            if (num5 <= Time)
            {
                // The slot stays held one frame past the particle's life (at least 0.0167 s). This
                // keeps a slot from being reused while the particle may still be drawn.
                array[num4] = Time + life + Mathf.Max(lastDt, 0.0167f);
                // The next search starts just after the slot taken, wrapping to 0, so slots are
                // used round-robin.
                cursor[e] = ((num4 + 1 >= num) ? 0 : (num4 + 1));
                emitted[e]++;
                return true;
            }

            if (num5 < num3)
            {
                num3 = num5;
            }
        }

        // No free slot, so remember when the earliest one frees. Example: expiries 3.2, 2.9 and
        // 3.5 at Time 2.5 set saturatedUntil to 2.9.
        saturatedUntil[e] = num3;
        dropped[e]++;
        return false;
    }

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
