using UnityEngine;

namespace NorvaLor.Look
{
    /// <summary>Hız→pozlama çevirmesi. Saf matematik.</summary>
    public static class LookLensMath
    {
        /// <summary>
        /// from..to arası 0..1 (smoothstep), from'da ve altında 0, to'da ve üstünde 1.
        /// to &lt;= from: keskin eşik.
        /// </summary>
        public static float SpeedWeight(float speed, float from, float to)
        {
            // When to is not above from, the weight jumps from 0 to 1 at to.
            if (to <= from) return speed >= to ? 1f : 0f;
            float t = Mathf.Clamp01((speed - from) / (to - from));
            // Smoothstep: from 3, to 11, speed 5 gives t 0.25 and weight 0.156.
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// blur (0..1) × weight × 60Hz kare süresinin dt'ye oranı, 0..1.
        /// </summary>
        public static float Intensity(float blur, float weight, float dt)
        {
            if (dt <= 0f) dt = 1f / 60f;
            // Blur 0.5 and weight 1 give 0.25 at 30 fps and 1 at 120 fps.
            return Mathf.Clamp01(blur * Mathf.Clamp01(weight) * (1f / 60f) / dt);
        }

        /// <summary>
        /// Renderer nesne vektörüne kapatılacak mı? Skinned değilse MeshRenderer olması yeter;
        /// skinned ise kemik sayısı 1..mostBones arasında olmalı.
        /// </summary>
        public static bool Rigid(bool skinned, bool mesh, int bones, int mostBones)
        {
            if (!skinned) return mesh;
            return bones > 0 && bones <= mostBones;
        }

        /// <summary>
        /// Üstel EMA, tau saniye zaman sabiti.
        /// </summary>
        public static float Ease(float current, float target, float tau, float dt)
        {
            // A tau of zero or less jumps to target. A dt of zero or less keeps current.
            if (tau <= 0f || dt <= 0f) return dt <= 0f ? current : target;
            return Mathf.Lerp(current, target, 1f - Mathf.Exp(-dt / tau));
        }
    }
}
