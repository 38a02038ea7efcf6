/*
 * Plays a crash sound when a ragdoll reports a hit of at least MinHit, at most once for each pair
 * of fall and bail count. Begin adds the component and starts Load only when a file is given and
 * output is not muted. Load reads the file through UnityWebRequest over several frames. It creates
 * the AudioSource only after a successful read, so until then OnHit logs hits but plays nothing.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace NorvaLor.Bails
{
    // The sound of the crash, played once per fall on the first hit hard enough for it.
    // Every sharp hit is logged with its speed so the threshold can be dialled in.
    public sealed class BailBoom : MonoBehaviour
    {
        /// <summary>
        /// In m/s, as the log lines print it. It is static, so it is shared by every instance. A
        /// 12.4 m/s hit is logged but stays silent.
        /// </summary>
        public static float MinHit = 12.5f;
        public static float Volume = 0.85f;

        private AudioClip clip;
        /// <summary>
        /// Together with lastFall, this marks the fall that has already sounded. Starting at -1
        /// with lastFall null lets the first hit of at least MinHit play.
        /// </summary>
        private int lastBail = -1;
        private BailRagdoll lastFall;

        private AudioSource source;
        private bool muted;

        public static BailBoom Begin(GameObject host, string file, bool muted)
        {
            var b = host.AddComponent<BailBoom>();
            b.muted = muted;
            // When muted, nothing is loaded at all, so clip and source stay null for the
            // component's life.
            if (!string.IsNullOrEmpty(file) && !muted) b.StartCoroutine(b.Load(file));
            return b;
        }

        // Loader: kind from the file extension, data through the frame loop.
        private IEnumerator Load(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // Any other extension, or none, is requested as MPEG.
            var kind = ext == ".wav" ? AudioType.WAV : ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;

            // Path.GetFullPath resolves a relative path against the working directory before it
            // becomes a file URI.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(file)).AbsoluteUri, kind))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[Bails] boom: could not read " + file + " (" + req.error + ")");
                    yield break;
                }
                clip = DownloadHandlerAudioClip.GetContent(req);
            }
            // This is reached only after a successful read; the failure branch exits first and
            // leaves source null.
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // A spatialBlend of 0 plays the sound as 2D, so its loudness does not depend on where
            // the hit happened.
            source.spatialBlend = 0f;
            Debug.Log("[Bails] boom: loaded " + (clip != null ? clip.length.ToString("0.00") + " s" : "nothing"));
        }

        public void OnHit(BailRagdoll fall, Vector3 at, Vector3 normal, float speed, bool snow)
        {
            // Logging uses its own 5 m/s floor below MinHit, so near misses can be compared
            // against the threshold.
            if (speed >= 5f)
                Debug.Log("[Bails] hit " + speed.ToString("0.0") + " m/s at " +
                    fall.Clock.ToString("0.00") + " s" + (snow ? " on snow" : ""));
            if (speed < MinHit) return;
            // A later hard hit in the same bail stays silent. For example, a 13 m/s hit at Bails 2
            // plays, a 20 m/s hit while Bails is still 2 is skipped, and the first hit of 12.5 m/s
            // or more once Bails is 3 plays again.
            if (fall == lastFall && fall.Bails == lastBail) return;
            lastFall = fall;
            lastBail = fall.Bails;
            Debug.Log("[Bails] boom at " + fall.Clock.ToString("0.00") + " s into the fall, a hit of " +
                speed.ToString("0.0") + " m/s" + (clip == null ? " (no sound loaded)" : ""));
            if (clip != null && source != null && !muted)
                source.PlayOneShot(clip, Volume);
        }
    }
}
