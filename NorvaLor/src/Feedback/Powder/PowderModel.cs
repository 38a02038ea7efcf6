using UnityEngine;

namespace NorvaLor.Feedback.Powder
{
    /// <summary>
    /// M27.3i.G — снежная пыль: своя маленькая модель частиц, а не Unity-VFX.
    /// <para>
    /// Four producers only: on landing a ring of puffs blows outward off the
    /// feet, hard edge work at speed throws a curved sweep, sliding throws a
    /// skirt driven by the sideslip rate, buttering on snow drags puffs off
    /// the contact point. Nothing fires in the air.
    /// </para>
    /// <para>
    /// Pure model — float rolls, fixed formulas. Deterministic by
    /// construction: the run seed feeds a private xorshift state, and nothing
    /// ticks between Step calls.
    /// </para>
    /// </summary>
    public sealed class PowderModel
    {
        public PowderPuff[] Puffs { get; } = new PowderPuff[512];
        public int Count { get; private set; }
        /// <summary>Lifetime spawned, for the run report.</summary>
        public int Total { get; private set; }

        private readonly PowderTuning t;
        private uint rng;

        public PowderModel(PowderTuning tuning, uint seed)
        {
            t = tuning;
            // Xorshift maps a zero state to zero forever, so a zero seed is replaced by a fixed
            // nonzero one.
            rng = seed == 0u ? 0x9E3779B9u : seed;
        }

        /// <summary>Xorshift step: no System.Random, replayable.</summary>
        private float Rand()
        {
            rng ^= rng << 13;
            rng ^= rng >> 17;
            rng ^= rng << 5;
            // The low 24 bits over 2^24 give [0, 1), exact in a float; the top value
            // 16777215/16777216 stays below 1.
            return (rng & 0xFFFFFF) / 16777216f;
        }
        private float Range(float a, float b) => a + (b - a) * Rand();
        private float Vary(float x) => x * (1f + t.vary * (2f * Rand() - 1f));

        private void Add(Vector3 p, Vector3 v, float size, float life, float alpha)
        {
            // At most 512 puffs per Step; extra ones are dropped without consuming random numbers.
            if (Count >= Puffs.Length) return;
            // The haze roll comes before the Vary and rotation rolls; changing this call order
            // changes every replayed sequence.
            if (Rand() < t.hazeShare)
            {
                size *= t.hazeSize; alpha *= t.hazeAlpha; life *= t.hazeLife;
            }
            // lift scales the vertical component of the launch velocity.
            v.y *= t.lift;
            Puffs[Count++] = new PowderPuff
            {
                position = p, velocity = v,
                size = Vary(size), life = Vary(life),
                alpha = Mathf.Clamp01(Vary(alpha)), rotation = Range(0, 360),
            };
            Total++;
        }

        /// <summary>
        /// Continuous spawning through a rate: the accumulator carries the
        /// fractional count, so a 12/s rate reads the same at 30 and at 144.
        /// </summary>
        private static int Take(ref float acc, float rate, float dt)
        {
            // Negative rates count as zero; at 12/s and 30 fps each frame adds 0.4, so puffs come
            // out on every second or third frame.
            acc += Mathf.Max(0f, rate) * dt;
            int n = Mathf.FloorToInt(acc);
            acc -= n;
            return n;
        }

        private float acc_carve, acc_slide, acc_butter;

        public void Step(in RideFeedbackInput inp)
        {
            // Puffs holds only this step's new spawns, so it must be read before the next Step.
            Count = 0;
            if (inp.Has(RideFeedbackEvents.Reset) || inp.paused || inp.dt <= 0f)
            {
                // Clear carried fractions so a pause or reset never releases a backlog on resume.
                acc_carve = acc_slide = acc_butter = 0f;
                return;
            }
            // Caps a hitch: 0.5 s at 12/s would give 6 puffs, but clamped to 0.1 s it gives 1.
            float dt = Mathf.Min(inp.dt, 0.1f);
            SnowFrame f = SnowFrame.From(in inp, true, 0.45f);
            // A touch above the ground so the burst reads against it rather
            // than clipping into the surface.
            Vector3 at = f.ground + f.n * 0.12f;
            // Needs both a grounded or buttering state and a contact that is not Air.
            bool surface = (inp.state == RideState.Grounded
                || inp.state == RideState.Buttering)
                && inp.signals.contactState != RideContactState.Air;
            // Snow drags along with the deck: the wake follows the travel
            // direction, scaled by speed.
            Vector3 tail = f.t * (f.speed * t.wake);

            // The landing burst: a ring of puffs blown outward off the feet.
            if (inp.Has(RideFeedbackEvents.Landed) && inp.state != RideState.Grinding
                && inp.state != RideState.Bailed)
            {
                float k = Mathf.Max(0f, inp.landingSpeed);
                int want = Mathf.Min(
                    Mathf.RoundToInt(t.landCount + t.landPerSpeed * k), Mathf.RoundToInt(t.landMax));
                // Example: landing speed 5 gives energy 0.55 + 0.45 = 1.0.
                float energy = 0.55f + 0.09f * k;
                for (int i = 0; i < want; i++)
                {
                    // Each puff gets its own jittered slice of the circle (8 puffs: one per 45°),
                    // so the ring has no gaps; with want 0 the loop never divides.
                    float a = (i + Rand()) / want * Mathf.PI * 2f;
                    Vector3 side = f.r * Mathf.Cos(a) + f.f * Mathf.Sin(a);
                    Add(at + side * Range(0.2f, 0.6f),
                        side * Range(1.5f, 4.2f) * energy + f.n * Range(0.4f, 1.9f) * energy + tail,
                        t.landSize, t.landLife, t.landAlpha);
                }
            }

            // Carve and slide stop off the surface or below minSpeed; butter is handled on its own
            // below.
            if (!surface || f.speed < t.minSpeed)
            {
                acc_carve = acc_slide = 0f;
            }
            else
            {
                float edge = Mathf.Abs(inp.signals.edgeAngle);
                float slip = Mathf.Abs(f.vr);
                bool braking = inp.signals.skidState == RideSkidState.Brake;
                // Outside of the turn: the side the rider is edged away from.
                float dir = SnowSprayModel.SpraySide(f.vr, inp.signals.edgeAngle, 0.6f, 3f);

                // Carving sweep: hard edge angle at speed, curl outward.
                float carveRate = braking ? 0f
                    : Mathf.Min(t.carveMaxRate,
                        t.carveRate * Mathf.Max(0f, edge - t.carveEdge) * f.speed / 10f);
                // Braking turns the carve off; above the edge threshold the rate grows with speed
                // (the factor is 1 at speed 10) up to carveMaxRate.
                int n = Take(ref acc_carve, carveRate, dt);
                for (int i = 0; i < n; i++)
                {
                    // When dir is 0, each puff picks a side at random.
                    float side = dir != 0f ? dir : (Rand() < 0.5f ? -1f : 1f);
                    Vector3 p = at + f.r * (side * 0.2f) + f.f * Range(-0.7f, 0.5f);
                    Vector3 v = tail + f.r * (side * Range(1.2f, 2.2f) * (1f + 0.06f * f.speed))
                        + f.n * Range(0.7f, 2f);
                    Add(p, v, t.carveSize, t.carveLife, t.carveAlpha);
                }

                // Sliding skirt: driven by how fast the board scrubs sideways,
                // plus the brake input at speed.
                float slideRate = Mathf.Min(t.slideMaxRate,
                    t.slideRate * Mathf.Max(0f, slip - 0.8f)
                    + t.brakeRate * Mathf.Clamp01(inp.brake) * f.speed / 8f);
                // Sideslip under 0.8 adds nothing; brake input adds in proportion to speed.
                int m = Take(ref acc_slide, slideRate, dt);
                for (int i = 0; i < m; i++)
                {
                    float side = dir != 0f ? dir : (Rand() < 0.5f ? -1f : 1f);
                    Vector3 p = at + f.r * (side * 0.2f) + f.f * Range(-0.8f, 0.8f);
                    // Example: speed 8, full brake, slip 1 gives power max(1, 4) = 4.
                    float power = Mathf.Max(slip, 0.5f * f.speed * Mathf.Clamp01(inp.brake));
                    Vector3 v = 0.6f * tail + f.r * (side * Range(1f, 2f) * (0.6f + 0.12f * power))
                        + f.f * Range(-0.6f, 0.6f) + f.n * Range(0.6f, 2.3f);
                    Add(p, v, t.slideSize, t.slideLife, t.slideAlpha);
                }
            }

            // Buttering on snow: a continuous drag puff off the contact point.
            if ((inp.state == RideState.Buttering) && surface)
            {
                // Uses the contact point when it has weight, else the same raised ground point as
                // the other bursts.
                Vector3 p = inp.contactWeight > 0f ? inp.contactPoint + f.n * 0.08f : at;
                // 40% of butterRate when standing, rising to the full rate at speed 6 and above.
                int b = Take(ref acc_butter, t.butterRate * (0.4f + 0.6f * Mathf.Clamp01(f.speed / 6f)), dt);
                for (int i = 0; i < b; i++)
                {
                    float side = Range(-1f, 1f);
                    Vector3 drag = (f.r * side + f.t * Range(-0.4f, 0.4f)).normalized;
                    Add(p + drag * 0.15f, 0.8f * tail + drag * Range(0.6f, 1.8f)
                        + f.n * Range(0.1f, 0.45f), t.butterSize, t.butterLife, t.butterAlpha);
                }
            }
            else acc_butter = 0f;
        }
    }
}
