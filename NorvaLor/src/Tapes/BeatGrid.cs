using System;
using UnityEngine;

namespace NorvaLor.Tapes
{
    [Serializable]
    public sealed class BeatGrid
    {
        public string piece = "";
        public float bpm;
        public float secondsPerBeat;
        public int beatsPerBar = 4;
        public float lengthSec;
        public float firstDownbeatSec;
        public float[] beatTimesSec = Array.Empty<float>();
        public float[] snareTimesSec = Array.Empty<float>();

        public static BeatGrid Parse(string json)
        {
            var g = JsonUtility.FromJson<BeatGrid>(json);
            // The negated test also turns away a NaN secondsPerBeat; beatsPerBar of at least 1
            // keeps IsDownbeat's modulo defined.
            if (g == null || !(g.secondsPerBeat > 0.1f) || g.beatsPerBar < 1)
                throw new FormatException("not a beat grid (secondsPerBeat, beatsPerBar)");
            // Beat and IsSnare read these lengths, so neither array may stay null.
            g.beatTimesSec ??= Array.Empty<float>();
            g.snareTimesSec ??= Array.Empty<float>();
            return g;
        }

        // A beat's time. Past the last recorded beat the grid goes on at the tempo.
        public float Beat(int i)
        {
            int n = beatTimesSec.Length;
            if (i < n) return beatTimesSec[i];
            if (n <= 0) return firstDownbeatSec + i * secondsPerBeat;
            // Example: eight recorded beats, the last at 3.5 s, 0.5 s per beat: Beat(10) = 3.5 + 3
            // × 0.5 = 5.0.
            return beatTimesSec[n - 1] + (i - n + 1) * secondsPerBeat;
        }

        // Snare: the recorded snares where there are any, else the 2 and the 4.
        public bool IsSnare(int i)
        {
            if (snareTimesSec.Length == 0 || i >= beatTimesSec.Length)
                return i % 2 == 1;
            float t = Beat(i);
            foreach (float s in snareTimesSec)
                if (Mathf.Abs(s - t) < 0.01f) return true;
            return false;
        }

        public bool IsDownbeat(int i) => i % beatsPerBar == 0;

        // Signed distance, in seconds, from a time to the nearest beat. Negative is before it.
        public float NearestBeatDistance(float t)
        {
            float best = float.MaxValue;
            // Looks at most 200 beats, stopping once one lies over a second past t.
            for (int i = 0; i < 200; i++)
            {
                float d = t - Beat(i);
                if (Mathf.Abs(d) < Mathf.Abs(best)) best = d;
                if (Beat(i) > t + 1f) break;
            }
            return best;
        }

        // Signed distance, in seconds, from a time to the nearest snare.
        public float NearestSnareDistance(float t)
        {
            float best = float.MaxValue;
            for (int i = 0; i < 200; i++)
            {
                // With no index below 200 counting as a snare, float.MaxValue comes back.
                if (!IsSnare(i)) continue;
                float d = t - Beat(i);
                if (Mathf.Abs(d) < Mathf.Abs(best)) best = d;
                if (Beat(i) > t + 2f) break;
            }
            return best;
        }
    }
}
