// LookSpeedCamMath.cs - the math of LookPassSpeedCam: TrickCam re-timed to the speed curve, and the turner FOV
// scale that keeps the rider the same size at pullback speed.
using UnityEngine;

namespace NorvaLor.Look;

/// <summary>Both functions are pure.</summary>
public static class LookSpeedCamMath
{
    /// <summary>Copies the speed-following entries into the trick tuning; speedTo stays above speedFrom and the
    /// smoothing is at least 0.05.</summary>
    public static TrickCamTuning Retune(TrickCamTuning t, float from, float to, float fov, float distance, float smooth)
    {
        t.speedFrom = from;
        // speedTo is never at or below speedFrom: from 6 with to 5 gives 6.01.
        t.speedTo = Mathf.Max(to, from + 0.01f);
        t.speedFov = fov;
        t.speedDistance = distance;
        t.speedSmooth = Mathf.Max(0.05f, smooth);
        return t;
    }

    /// <summary>Turner-frame scale of the rider so its on-screen size holds when the FOV widens by addFov (wider looks smaller).</summary>
    public static float RiderScale(float baseFov, float baseDistance, float addFov, float addDistance)
    {
        // Ratio of view half-heights at the rider. A base FOV of 60 at distance 5 with +7 degrees
        // and -0.35 gives 2.887 / 3.078 ≈ 0.938.
        float wheels = Mathf.Tan(0.5f * baseFov * Mathf.Deg2Rad) * baseDistance;
        // The distance is floored at 0.1 so a large negative addDistance cannot reach zero or flip
        // the sign.
        float face = Mathf.Tan(0.5f * (baseFov + addFov) * Mathf.Deg2Rad) * Mathf.Max(0.1f, baseDistance + addDistance);
        return wheels / face;
    }
}
