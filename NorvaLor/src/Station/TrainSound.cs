/*
 * Reads a whitespace-separated cue sheet from Resources and builds one 2D AudioSource child per
 * usable row under a "Train Sound" object parented to the owner. Tick is called with a time on the
 * same clock as each cue's start. It starts a cue when its window opens and sets its volume from
 * fades, the cue's dB gain plus the trim, and optional gating. It stops the cue when the window
 * closes. Begin returns null when audio is not live or the sheet is absent, so callers must handle
 * null. Stop destroys the whole hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NorvaLor.Feedback;
using UnityEngine;

namespace NorvaLor.Station
{
    /// <summary>
    ///     The train's short effects, sequenced from the editor's cue sheet (Train/Sound/cues).
    ///     Each cue plays once over its window, with its own gain, fades and effect.
    /// </summary>
    public sealed class TrainSound
    {
        /// <summary>
        ///     Level trim in dB added to every cue's gain.
        /// </summary>
        private const float Trim = -6f;
        private readonly List<Cue> cues = new List<Cue>();

        private GameObject root;
        public int Cues => cues.Count;
        public bool HasVoice { get; private set; }

        public static TrainSound Begin(GameObject owner)
        {
            if (Application.isBatchMode || RideAudioOutput.Mode != RideAudioOutput.OutputMode.Live)
                return null;
            TextAsset sheet = Resources.Load<TextAsset>("Train/Sound/cues");
            if (sheet == null)
            {
                Debug.Log("[TrainSound] no cue sheet in the build");
                return null;
            }

            TrainSound sound = new TrainSound { root = new GameObject("Train Sound") };
            sound.root.transform.SetParent(owner.transform, false);
            // A listener is added only when the scene has none, so the 2D sources are heard
            // without creating a second listener.
            if (UnityEngine.Object.FindAnyObjectByType<AudioListener>() == null)
                sound.root.AddComponent<AudioListener>();

            string[] lines = sheet.text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string text = lines[i];
                // Text after '#' is dropped as a comment.
                int comment = text.IndexOf('#');
                if (comment >= 0) text = text.Substring(0, comment);
                // Splitting on any whitespace, a row needs exactly eight fields: slot, at, from,
                // len, gain, fadeIn, fadeOut, fx. Blank or other rows are skipped.
                string[] f = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length != 8)
                    continue;
                // The clip is found by slot name, and rows whose clip is not in Resources are
                // skipped without a message.
                AudioClip clip = Resources.Load<AudioClip>("Train/Sound/" + f[0]);
                if (clip == null)
                    continue;
                if (f[0] == "voice")
                    sound.HasVoice = true;
                Cue cue = new Cue
                {
                    slot = f[0],
                    at = P(f[1]),
                    from = P(f[2]),
                    len = P(f[3]),
                    gain = P(f[4]),
                    fadeIn = P(f[5]),
                    fadeOut = P(f[6]),
                    fx = f[7]
                };
                GameObject go = new GameObject("Cue " + cue.slot + " " + f[1]);
                go.transform.SetParent(sound.root.transform, false);
                cue.source = go.AddComponent<AudioSource>();
                cue.source.clip = clip;
                cue.source.playOnAwake = false;
                cue.source.spatialBlend = 0f;
                // The cue starts silent, and Tick sets its real volume every frame.
                cue.source.volume = 0f;
                // Any fx value other than "intercom" or "glitch" gets no filters.
                if (cue.fx == "intercom")
                {
                    go.AddComponent<AudioHighPassFilter>().cutoffFrequency = 450f;
                    go.AddComponent<AudioLowPassFilter>().cutoffFrequency = 2900f;
                    go.AddComponent<AudioDistortionFilter>().distortionLevel = 0.6f;
                }
                else if (cue.fx == "glitch")
                {
                    go.AddComponent<AudioHighPassFilter>().cutoffFrequency = 600f;
                    go.AddComponent<AudioDistortionFilter>().distortionLevel = 0.85f;
                }

                sound.cues.Add(cue);
            }

            return sound;
        }

        private static float P(string v)
        {
            // Invariant culture makes "0.5" parse the same in every locale. A malformed number
            // throws out of Begin.
            return float.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public void Tick(float t)
        {
            for (int i = 0; i < cues.Count; i++)
            {
                Cue cue = cues[i];
                float local = t - cue.at;
                if (local < 0f)
                    continue;
                // A cue is active while 0 <= t - at < len. Past that, it is stopped.
                if (local >= cue.len)
                {
                    if (cue.source.isPlaying) cue.source.Stop();
                    continue;
                }

                if (!cue.started)
                {
                    cue.started = true;
                    // Cue is a struct, so the started flag must be written back into the list.
                    // Otherwise it would be replayed every tick.
                    cues[i] = cue;
                    // Seeking to from + local keeps a cue in sync when it is first reached late.
                    // The clamp keeps the start 20 ms inside the clip.
                    cue.source.time = Mathf.Clamp(cue.from + local, 0f,
                        Mathf.Max(0f, cue.source.clip.length - 0.02f));
                    cue.source.Play();
                }

                float gain = 1f;
                if (cue.fadeIn > 0f) gain = Mathf.Min(gain, local / cue.fadeIn);
                // The gain is the lower of the two ramps. With len 4, fadeIn 1, fadeOut 2 and
                // local 3, this gives min(1, 3, 0.5) = 0.5.
                if (cue.fadeOut > 0f) gain = Mathf.Min(gain, (cue.len - local) / cue.fadeOut);
                if (cue.fx == "glitch")
                    gain *= Mathf.Repeat(local * 17f, 1f) < 0.5f ? 1f : 0f;
                // Converts dB to linear. A cue gain of 0 with the -6 trim gives 10^(-0.3), about
                // 0.5.
                cue.source.volume = Mathf.Clamp01(gain) * Mathf.Pow(10f, (cue.gain + Trim) / 20f);
            }
        }

        public void Stop()
        {
            // Destroying the root also removes every cue source and any listener added here.
            if (root != null) UnityEngine.Object.Destroy(root);
        }

        private struct Cue
        {
            public string slot;
            public string fx;
            public float at;
            public float from;
            public float len;
            public float gain;
            public float fadeIn;
            public float fadeOut;
            public AudioSource source;
            public bool started;
        }
    }
}
