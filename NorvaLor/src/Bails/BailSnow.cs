/*
 * Turns ragdoll impacts on snow into particle bursts. Update subscribes OnHit once to each ragdoll
 * in BailRagdoll.All. Each snow hit scales flake and puff counts with impact speed, spreads them
 * around the contact normal, and emits them one by one into the SnowSpray systems.
 */
using System.Collections.Generic;
using UnityEngine;
using NorvaLor.Feedback;

namespace NorvaLor.Bails
{
    /// <summary>
    /// Snow under a fall that nobody animated.
    ///
    /// Listens to every bail ragdoll and, where a part strikes snow, throws flakes and powder puffs through
    /// the scene's SnowSpray, more of them the harder the part lands.
    /// </summary>
    public sealed class BailSnow : MonoBehaviour
    {
        /// <summary>
        /// Ragdolls already subscribed; Add returns false for one seen before, so no ragdoll gets
        /// OnHit twice.
        /// </summary>
        readonly HashSet<BailRagdoll> heard = new HashSet<BailRagdoll>();
        SnowSpray spray;
        ParticleSystem.EmitParams ep;
        /// <summary>
        /// Xorshift state: it must stay nonzero, because a zero state only ever yields zero.
        /// </summary>
        uint seed = 0x9E3779B9u;

        public int Thrown { get; private set; }

        void Update()
        {
            for (int i = 0; i < BailRagdoll.All.Count; i++)
            {
                BailRagdoll r = BailRagdoll.All[i];
                if (r == null || !heard.Add(r)) continue;
                r.Hit += OnHit;
            }
        }

        float Rand()
        {
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            // Keeps the top 24 bits and scales by 2^-24, so the result lies in [0, 1).
            return (seed >> 8) * (1f / (1u << 24));
        }

        float Range(float a, float b) { return a + (b - a) * Rand(); }

        void OnHit(BailRagdoll r, Vector3 at, Vector3 normal, float speed, bool snow)
        {
            if (!snow) return;
            // The spray is looked up lazily and again on each snow hit until one exists.
            if (spray == null) spray = Object.FindAnyObjectByType<SnowSpray>();
            if (spray == null) return;

            BailTuning t = r.tuning;
            // k is clamped to 0..1. With min 1.6, full 9 and speed 5.3, k = 0.5, giving
            // round(lerp(4, 40, 0.5)) = 22 flakes and round(3.5) = 4 puffs, since RoundToInt
            // rounds halves to even.
            float k = Mathf.InverseLerp(t.snowHitMin, t.snowHitFull, speed);
            int flakes = Mathf.RoundToInt(Mathf.Lerp(4f, t.snowFlakesMax, k));
            int puffs = Mathf.RoundToInt(Mathf.Lerp(1f, t.snowPuffsMax, k));

            // A near-zero normal falls back to straight up.
            Vector3 n = normal.sqrMagnitude > 0.5f ? normal.normalized : Vector3.up;
            Vector3 u = Vector3.Cross(n, Vector3.forward);
            // When n is nearly parallel to forward the cross product is too short to normalise
            // reliably, so right is used instead.
            if (u.sqrMagnitude < 0.1f) u = Vector3.Cross(n, Vector3.right);
            u.Normalize();
            Vector3 v = Vector3.Cross(n, u);

            // One colour is reused, and only its alpha changes per particle.
            Color32 col = new Color32(222, 234, 255, 255);
            if (spray.flakes != null)
                for (int i = 0; i < flakes; i++)
                {
                    float a = Range(0f, 2f * Mathf.PI);
                    Vector3 tangent = (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * Range(0.6f, 2.2f) * (0.5f + k);
                    ep.position = at + n * 0.03f;
                    ep.velocity = tangent + n * Range(0.8f, 2.6f) * (0.4f + k);
                    ep.startSize = Range(0.025f, 0.06f);
                    ep.startLifetime = Range(0.45f, 0.9f);
                    col.a = (byte)Mathf.RoundToInt(Range(0.6f, 0.95f) * 255f);
                    ep.startColor = col;
                    spray.flakes.Emit(ep, 1);
                }

            if (spray.powder != null)
                for (int i = 0; i < puffs; i++)
                {
                    float a = Range(0f, 2f * Mathf.PI);
                    ep.position = at + n * 0.08f + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * Range(0f, 0.25f);
                    ep.velocity = n * Range(0.05f, 0.35f) + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * Range(0.1f, 0.6f);
                    ep.startSize = Range(0.3f, 0.6f) * (0.7f + 0.5f * k);
                    ep.startLifetime = Range(0.8f, 1.4f);
                    col.a = (byte)Mathf.RoundToInt(Range(0.18f, 0.34f) * 255f);
                    ep.startColor = col;
                    spray.powder.Emit(ep, 1);
                }

            Thrown += flakes + puffs;
        }
    }
}
