/*
 * Sets up the bail features once after the first scene loads. Boot copies command-line flags into
 * static settings of several rider components, then builds a hidden, persistent object carrying
 * the installer, BailSnow, an optional SplitCamProbe and a BailBoom. Sweep runs at once and then
 * every 10 frames, finding each RiderMotionSampler's RiderRig and adding whatever components it
 * lacks, with BailRagdoll last. With -bailHold, quit requests go through HoldQuit, and Update
 * keeps re-asking to quit until no ragdoll is busy or a deadline passes.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using NorvaLor.Feedback;
using NorvaLor.Rig;

namespace NorvaLor.Bails
{
    // Puts a ragdoll package on every rider. Riders can appear later, so this runs
    // continuously rather than arming one rider once.
    public sealed class BailInstaller : MonoBehaviour
    {
        /// <summary>
        /// A non-null instance makes Boot return early, so settings and objects are created only
        /// once.
        /// </summary>
        private static BailInstaller instance;
        private string probeDir;
        /// <summary>
        /// Seconds of rest a ragdoll must reach before quitting is allowed; it defaults to 0.
        /// </summary>
        private float holdRest;
        private BailBoom boom;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (instance != null) return;
            var args = Environment.GetCommandLineArgs();

            int off = Array.IndexOf(args, "-bails");
            // Each valued flag reads the next argument; a flag given as the last argument is
            // ignored. The "off" match is exact, so "Off" or "0" leaves the feature enabled.
            if (off >= 0 && off + 1 < args.Length && args[off + 1] == "off")
                BailRagdoll.Enabled = false;

            int strap = Array.IndexOf(args, "-strapIn");
            if (strap >= 0 && strap + 1 < args.Length && args[strap + 1] == "off")
                StrapIn.Enabled = false;
            int strapTune = Array.IndexOf(args, "-strapInTune");
            if (strapTune >= 0 && strapTune + 1 < args.Length)
                StrapIn.Tune = args[strapTune + 1];
            // This is a presence-only flag and is assigned on every boot, so without the flag it
            // is set to false.
            StrapIn.Debug = Array.IndexOf(args, "-strapInDebug") >= 0;

            int lifeOff = Array.IndexOf(args, "-life");
            if (lifeOff >= 0 && lifeOff + 1 < args.Length && args[lifeOff + 1] == "off")
                RiderLife.Enabled = false;
            int lifeTune = Array.IndexOf(args, "-lifeTune");
            if (lifeTune >= 0 && lifeTune + 1 < args.Length)
                RiderLife.Tune = args[lifeTune + 1];
            int lifeFilm = Array.IndexOf(args, "-lifeFilm");
            if (lifeFilm >= 0 && lifeFilm + 1 < args.Length)
                RiderLife.FilmDir = Path.GetFullPath(args[lifeFilm + 1]);

            int airOff = Array.IndexOf(args, "-air");
            if (airOff >= 0 && airOff + 1 < args.Length && args[airOff + 1] == "off")
                RiderAir.Enabled = false;
            int airTune = Array.IndexOf(args, "-airTune");
            if (airTune >= 0 && airTune + 1 < args.Length)
                RiderAir.Tune = args[airTune + 1];

            int handsOff = Array.IndexOf(args, "-handsClear");
            if (handsOff >= 0 && handsOff + 1 < args.Length && args[handsOff + 1] == "off")
                HandsOffTrousers.Enabled = false;
            // This is presence-only and can only switch UseFar on.
            if (Array.IndexOf(args, "-handsClearFar") >= 0)
                HandsOffTrousers.UseFar = true;
            int handsRelax = Array.IndexOf(args, "-handsRelax");
            // Invariant culture makes "0.5" parse the same on any locale. The clamp turns 5 into 2
            // and 0 into 0.001, and an unparsable value leaves RelaxTime unchanged.
            if (handsRelax >= 0 && handsRelax + 1 < args.Length &&
                float.TryParse(args[handsRelax + 1], NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float relax))
                HandsOffTrousers.RelaxTime = Mathf.Clamp(relax, 0.001f, 2f);

            int probe = Array.IndexOf(args, "-handLegProbe");
            if (probe >= 0 && probe + 1 < args.Length) HandLegProbe.Path = Path.GetFullPath(args[probe + 1]);
            int boards = Array.IndexOf(args, "-boardYawLog");
            if (boards >= 0 && boards + 1 < args.Length) BoardYawLog.Dir = Path.GetFullPath(args[boards + 1]);

            int tap = Array.IndexOf(args, "-phoneDemo");
            // The flag alone enables the demo. A start time is taken from the next argument when
            // it parses, otherwise 3; for example, "-phoneDemo -phoneFilm x" yields 3.
            if (tap >= 0)
                RiderPhone.Demo = tap + 1 < args.Length &&
                    float.TryParse(args[tap + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float start) ? start : 3f;
            int filmDir = Array.IndexOf(args, "-phoneFilm");
            if (filmDir >= 0 && filmDir + 1 < args.Length)
                RiderPhone.FilmDir = Path.GetFullPath(args[filmDir + 1]);
            int tune = Array.IndexOf(args, "-phoneTune");
            if (tune >= 0 && tune + 1 < args.Length)
                RiderPhone.Tune = args[tune + 1];

            // Hidden from the hierarchy and kept across scene loads, so the installer and its
            // components outlive scene changes.
            var go = new GameObject("Bails"){ hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<BailInstaller>();
            int probeIx = Array.IndexOf(args, "-bailProbe");
            if (probeIx >= 0 && probeIx + 1 < args.Length)
                instance.probeDir = args[probeIx + 1];

            go.AddComponent<BailSnow>();

            // Attached only with -splitCamProbe, with an optional window to film: -splitCamFilm from to.
            int split = Array.IndexOf(args, "-splitCamProbe");
            if (split >= 0 && split + 1 < args.Length)
            {
                var splitProbe = go.AddComponent<SplitCamProbe>();
                splitProbe.path = Path.GetFullPath(args[split + 1]);
                int film = Array.IndexOf(args, "-splitCamFilm");
                var inv = CultureInfo.InvariantCulture;
                // Both bounds must follow the flag and parse, otherwise filmFrom and filmUntil
                // keep their defaults.
                if (film >= 0 && film + 2 < args.Length &&
                    float.TryParse(args[film + 1], NumberStyles.Float, inv, out float from) &&
                    float.TryParse(args[film + 2], NumberStyles.Float, inv, out float until))
                {
                    splitProbe.filmFrom = from;
                    splitProbe.filmUntil = until;
                }
            }

            int boomIx = Array.IndexOf(args, "-bailBoom");
            // A BailBoom is always created, so OnHit is always wired. Without -bailBoom no sound
            // is loaded, and any output mode other than Live mutes it even when a file is given.
            instance.boom = BailBoom.Begin(go,
                boomIx >= 0 && boomIx + 1 < args.Length ? args[boomIx + 1] : null,
                RideAudioOutput.Mode != RideAudioOutput.OutputMode.Live);

            // -bailHold <s> keeps the process alive until every rider has finished its
            // fall and any reset has settled past <s> seconds, with a hard stop at 10 s more.
            int hold = Array.IndexOf(args, "-bailHold");
            if (hold >= 0)
            {
                if (hold + 1 < args.Length &&
                    float.TryParse(args[hold + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float rest))
                    instance.holdRest = Mathf.Clamp(rest, 0f, 60f);
                // Returning false from a wantsToQuit handler cancels that quit request.
                Application.wantsToQuit += instance.HoldQuit;
            }
            Debug.Log("[Bails] ragdoll " + (BailRagdoll.Enabled ? "on" :
                "off (-bails off)") + (instance.probeDir != null ? ", probe " + instance.probeDir : ""));
            // Sweeping now equips riders present at boot without waiting for the tenth frame.
            instance.Sweep();
        }

        /// <summary>
        /// Set on the first quit request and never reset, so the 10 s grace period counts from the
        /// first attempt.
        /// </summary>
        private float holdSince = -1f;

        // While a fall is still going, or a recovery has not settled, the game is kept alive
        // until it has; everything else quits immediately as before.
        private bool holding;

        /// <summary>
        /// Busy means some ragdoll is Falling, or is Resting for less than holdRest. For example,
        /// with holdRest 4, a ragdoll resting for 2 s blocks quitting, and the quit goes through
        /// anyway once 14 s have passed since the first request. Returning false sets holding, so
        /// Update retries.
        /// </summary>
        private bool HoldQuit()
        {
            bool busy = false;
            foreach (var r in BailRagdoll.All)
                if (r != null && (r.State == BailRagdoll.Phase.Falling ||
                    (r.State == BailRagdoll.Phase.Resting && r.RestFor < holdRest)))
                    busy = true;
            if (holdSince < 0f) holdSince = Time.time;
            // Clearing holding stops Update from issuing further quit requests.
            if (!busy || Time.time - holdSince > 10f + holdRest) { holding = false; return true; }
            holding = true;
            return false;
        }

        private int frame;

        private void Update()
        {
            // Riders can appear or be replaced, so look again now and then rather than once.
            if (++frame % 10 == 0) Sweep();
            // Every 30 frames the quit is requested again, which runs HoldQuit again, so the
            // process ends within about 30 frames of becoming idle. The frame counter is shared
            // with the sweep schedule.
            if (holding && frame % 30 == 0) Application.Quit();
        }

        /// <summary>
        /// The rig is looked for on the sampler's object, then its parents, then its children. Most
        /// components are added only when missing, so a rig that lost one gets it back on a later
        /// sweep. HandLegProbe and BoardYawLog are called on every sweep without a presence check
        /// here.
        /// </summary>
        private void Sweep()
        {
            foreach (var motion in FindObjectsByType<RiderMotionSampler>())
            {
                if (motion.rider == null) continue;

                var rig = motion.GetComponent<RiderRig>();
                if (rig == null) rig = motion.GetComponentInParent<RiderRig>();
                if (rig == null) rig = motion.GetComponentInChildren<RiderRig>();
                if (rig == null) continue;

                if (rig.GetComponent<RiderLife>() == null) RiderLife.Attach(rig, motion.rider);
                if (rig.GetComponent<RiderAir>() == null) RiderAir.Attach(rig, motion.rider);
                HandLegProbe.Attach(rig, motion.rider);
                BoardYawLog.Attach(rig);
                if (rig.GetComponent<StrapIn>() == null) StrapIn.Attach(rig, motion.rider);
                if (rig.GetComponent<RiderPhone>() == null)
                    RiderPhone.Attach(rig, motion.rider);
                // An existing BailRagdoll marks the rig as done, so the Hit subscription and the
                // probe are added once per rig.
                if (rig.GetComponent<BailRagdoll>() != null) continue;

                var bail = BailRagdoll.Attach(rig, motion.rider);
                if (boom != null) bail.Hit += boom.OnHit;
                if (probeDir != null) BailProbe.Attach(bail, probeDir);
            }
        }
    }
}
