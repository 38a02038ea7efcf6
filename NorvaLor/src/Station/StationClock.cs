using System;
using UnityEngine;

namespace NorvaLor.Station
{
    /// <summary>
    /// The platform's clocks, pure functions of time: the beat, the booth lamps' pulse, a head's nod,
    /// and the train's 40 s loop (in, doors open, stand, doors shut, out, gone).
    /// </summary>
    public static class StationClock
    {
        /// <summary>The train's loop, in seconds: arriving, doors opening, standing, doors shutting,
        /// leaving; after <see cref="Out"/> the track is empty until the loop starts again.</summary>
        public const float Loop = 40f, Arrive = 6f, Open = 8f, Stand = 18f, Shut = 20f, Out = 26f;

        /// <summary>How far the train stands off its stop at the start of the arrival and the end of
        /// the departure, in metres along the platform.</summary>
        public const float Reach = 60f;

        /// <summary>Beats since the first downbeat at <paramref name="bpm"/>.</summary>
        public static double Beats(double seconds, float bpm, double firstDownbeat)
        {
            return (seconds - firstDownbeat) * bpm / 60.0;
        }

        /// <summary>The lamps' pulse, 1 on each beat falling off over <paramref name="decay"/> beats
        /// to 1 - <paramref name="depth"/>.</summary>
        public static float Pulse(double beats, float depth, float decay)
        {
            float f = (float)(beats - Math.Floor(beats));
            float fall = 1f - Mathf.Exp(-f / Mathf.Max(0.01f, decay));
            return Mathf.Clamp01(1f - Mathf.Clamp01(depth) * fall);
        }

        /// <summary>A head's nod in degrees: a dip of <paramref name="degrees"/> on each beat,
        /// <paramref name="lag"/> beats late.</summary>
        public static float Nod(double beats, float degrees, float lag)
        {
            float c = Mathf.Cos((float)((beats - lag) - Math.Floor(beats - lag)) * 2f * Mathf.PI);
            float dip = Mathf.Max(0f, c);
            return degrees * dip * dip * dip * dip;
        }

        /// <summary>
        /// Where the train is at <paramref name="t"/> seconds into its loop (any t; it wraps): whether
        /// it is on the platform at all, its shift from the stop in metres (negative while it comes
        /// in, positive as it goes), how far its doors are open (0 to 1), and the headlights' swing
        /// in degrees.
        /// </summary>
        public static bool Train(float t, out float shift, out float doors, out float swing)
        {
            t = Mathf.Repeat(t, Loop);
            shift = 0f;
            doors = 0f;
            swing = 0f;
            if (t >= Out) return false;
            if (t < Arrive)
            {
                float k = 1f - t / Arrive;              // slows to a stop: ease out
                shift = -Reach * k * k;
            }
            else if (t < Open) doors = Mathf.SmoothStep(0f, 1f, (t - Arrive) / (Open - Arrive));
            else if (t < Stand) doors = 1f;
            else if (t < Shut) doors = Mathf.SmoothStep(1f, 0f, (t - Stand) / (Shut - Stand));
            else
            {
                float k = (t - Shut) / (Out - Shut);    // pulls away: ease in
                shift = Reach * k * k;
            }
            swing = 3f * shift / Reach;
            return true;
        }
    }
}
