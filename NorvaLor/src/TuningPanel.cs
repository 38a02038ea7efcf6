using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using NorvaLor.Online;
using NorvaLor.Rig;

namespace NorvaLor
{
    /// <summary>
    /// One control for the game's tuning.
    ///
    /// It knows nothing in particular. Each part of the game registers its
    /// own sections on <see cref="TuningRegistry"/>; the view draws what
    /// it finds, and this class opens and closes it, registers the game's own
    /// sections and keeps the running game in step with them.
    /// </summary>
    public class TuningPanel : MonoBehaviour
    {
        /// <summary>The key that opens and closes the panel.</summary>
        public const string KeyLabel = "F5";
        public RunManager run;
        public RiderController rider;
        public CameraRig cameraRig;

        /// <summary>
        /// Whether opening the panel pauses the ride (timeScale 0). The
        /// player's choice, from a toggle on the panel.
        /// </summary>
        [NonSerialized] public bool PauseWhileOpen = false;

        /// <summary>
        /// The titles of the sections the game's own parts register.
        /// </summary>
        public const string RideTitle = "Ride";
        public const string TricksTitle = "Tricks";
        public const string CameraTitle = "Camera";
        public const string FabricTitle = "Fabric";

        /// <summary>
        /// Whether the panel is usable: it owns the screen and writes the
        /// tuning, so it is OFF in a scripted capture (Autopilot, the Rig Lab,
        /// -record).
        /// </summary>
        public static bool Available { get; private set; }

        /// <summary>Whether the panel is open right now.</summary>
        public bool IsOpen => view != null && view.enabled;

        /// <summary>
        /// Read afresh on every call, not cached from Start, so each F5 press checks Autopilot, the
        /// Rig Lab and -record again.
        /// </summary>
        static bool Blocked =>
            Autopilot.Active || RigLab.Active
            || Array.IndexOf(Environment.GetCommandLineArgs(), "-record") >= 0;

        TuningPanelView view;
        FabricTuning fabric;
        SpringChains[] chains;
        Rigidbody body;
        Camera cam;

        /// <summary>
        /// True only while the zero timeScale is one this panel set, so it never lifts a pause that
        /// the run or anything else made.
        /// </summary>
        bool pausedByPanel;

        // Set when the rows registered here are taken off again on destroy.
        TuningSection rideSection, tricksSection, cameraSection, fabricSection;

        void Start()
        {
            Available = !Blocked;
            RegisterOwnSections();
            // After the registration, so -tuningSet can reach the sections registered above. It
            // also fills showSections, which the next line reads.
            ApplyScriptedArgs();
            if (showSections != null) Open(showSections);
        }

        /// <summary>
        /// The game's own sections. These come and go with the scene, and the
        /// panel only ever holds the sum of whoever is here.
        /// </summary>
        void RegisterOwnSections()
        {
            // With no tuning there is no Ride section and body stays null, so OnRideChanged does
            // nothing.
            if (rider != null && rider.tuning != null)
            {
                body = rider.GetComponent<Rigidbody>();
                rideSection = TuningRegistry.Register(rider.tuning, RideTitle, TuningLabels.Ride,
                    false, OnRideChanged);
            }

            var tricks = UnityEngine.Object.FindAnyObjectByType<TrickTracker>();
            if (tricks != null && tricks.tricks != null)
                tricksSection = TuningRegistry.Register(tricks.tricks, TricksTitle,
                    TuningLabels.Tricks, true, null);

            if (cameraRig != null)
            {
                cam = cameraRig.GetComponent<Camera>();
                cameraSection = TuningRegistry.Register(cameraRig, CameraTitle, TuningLabels.Camera,
                    true, OnCameraChanged);
            }

            // A remote rider's copy is not the one swaying.
            chains = Array.FindAll(UnityEngine.Object.FindObjectsByType<SpringChains>(FindObjectsInactive.Exclude),
                c => !RemoteRiderView.IsRemote(c));
            // With no local chains there is no Fabric section and fabric stays null. The lambda
            // keeps the array found here, so chains that appear later are not updated.
            if (chains.Length > 0)
            {
                fabric = FabricTuning.FromGame(Application.streamingAssetsPath);
                fabricSection = TuningRegistry.Register(fabric, FabricTitle, TuningLabels.Fabric,
                    true, f => fabric.OnChanged(f, chains));
            }
        }

        /// <summary>
        /// The Rigidbody keeps its own mass, so the tuning value has to be copied onto it. A null
        /// field counts as every field.
        /// </summary>
        void OnRideChanged(TuningField f)
        {
            if ((f == null || f.Path == "mass") && body != null)
                body.mass = rider.tuning.mass;
        }

        /// <summary>
        /// As in OnRideChanged: the Camera keeps its own field of view, and a null field counts as
        /// every field.
        /// </summary>
        void OnCameraChanged(TuningField f)
        {
            if ((f == null || f.Path == "fieldOfView") && cam != null)
                cam.fieldOfView = cameraRig.fieldOfView;
        }

        // One process driver for the panel: -tuningShow opens it with chosen
        // sections unfolded (or all), -tuningSet NAME=V,... writes tunings at
        // start, and -tuningPutBack resets them after, and reports what it
        // changed, so a pipeline can set up a state without a player at a screen.
        string[] showSections;

        void ApplyScriptedArgs()
        {
            var args = Environment.GetCommandLineArgs();

            int s = Array.IndexOf(args, "-tuningShow");
            // A value after the flag is a comma list. If there is none, or the next argument is
            // another flag, every section unfolds. "-tuningShow Ride,Camera" gives
            // {"Ride","Camera"}; "-tuningShow -tuningSet" gives {"all"}.
            if (s >= 0)
                showSections = (s + 1 < args.Length && !args[s + 1].StartsWith("-", StringComparison.Ordinal))
                    ? args[s + 1].Split(',') : new[] { "all" };

            int i = Array.IndexOf(args, "-tuningSet");
            // Without a value after -tuningSet nothing is written, so -tuningPutBack on its own
            // does nothing.
            if (i < 0 || i + 1 >= args.Length) return;
            bool putBack = Array.IndexOf(args, "-tuningPutBack") >= 0;
            var log = new StringBuilder("[Tuning] -tuningSet");
            var changed = new List<TuningField>();
            foreach (var assign in args[i + 1].Split(','))
            {
                int e = assign.IndexOf('=');
                // e > 0 needs a name before '='. "=3", or "mass" with no '=', is logged as
                // unknown. Only the name is trimmed: "mass=80" gives name "mass" and text "80".
                TuningField f = e > 0 ? TuningRegistry.FindField(assign.Substring(0, e).Trim()) : null;
                if (f == null) { log.Append(" [unknown ").Append(assign).Append(']'); continue; }
                string was = f.Text;
                if (!f.SetText(assign.Substring(e + 1), true))
                {
                    log.Append(" [unreadable ").Append(assign).Append(']');
                    continue;
                }
                log.Append(' ').Append(f.Section.Title).Append('.').Append(f.Path)
                   .Append(' ').Append(was).Append(" -> ").Append(f.Text);
                // Only fields that took their value are put back and reported.
                changed.Add(f);
            }
            if (putBack)
            {
                // All are reset before the report, so it shows the values after putting back.
                // "(CHANGED)" marks a field that still differs.
                foreach (var f in changed) f.Reset(true);
                log.Append("; put back:");
                foreach (var f in changed)
                    log.Append(' ').Append(f.Path).Append('=').Append(f.Text)
                       .Append(f.Changed ? " (CHANGED)" : "");
            }
            Debug.Log(log.ToString());
        }

        void Update()
        {
            var kb = Keyboard.current;
            if (kb != null && kb.f5Key.wasPressedThisFrame && !Blocked)
            {
                if (IsOpen) Close();
                else Open(null);
            }

            // Runs every frame, open or not, so closing the panel or a change of run mode releases
            // the pause.
            UpdatePause();
        }

        /// <summary>
        /// Pauses the ride while the panel is open, if the player asked for
        /// it, and only ever undoes a pause it made itself.
        /// </summary>
        void UpdatePause()
        {
            // KeepTimeRunning (the recorder): opening the panel must NOT
            // freeze the ride a record run is demonstrating.
            bool wantPause = PauseWhileOpen && IsOpen && !RunManager.KeepTimeRunning;
            bool riding = (run == null || run.Mode == RunMode.Riding);   // over pause/results, not under

            // A timeScale already at 0 belongs to someone else. pausedByPanel stays false, so that
            // pause is not undone here.
            if (wantPause && riding && Time.timeScale != 0f)
            {
                Time.timeScale = 0f;
                pausedByPanel = true;
            }
            else if (pausedByPanel && !wantPause)
            {
                pausedByPanel = false;
                // If the run has left Riding, the flag is dropped and the pause is left to
                // whatever owns that mode.
                if (riding && Time.timeScale == 0f)
                {
                    Time.timeScale = 1f;

                    // Clicks on the panel must not carry over into the ride.
                    if (rider != null && rider.input != null)
                        rider.input.ClearLatches();
                }
            }
        }

        /// <summary>
        /// Opens the panel; with <paramref name="unfold"/> given, only the
        /// named sections (or "all") are unfolded.
        /// </summary>
        public void Open(string[] unfold)
        {
            // Added on first open and kept; after that it is only enabled and disabled.
            if (view == null)
            {
                view = gameObject.AddComponent<TuningPanelView>();
                view.panel = this;
            }
            if (unfold != null)
            {
                // Every section gets a value, so the unnamed ones fold. Titles match without
                // regard to case, but "all" must be lower case.
                foreach (var section in TuningRegistry.Sections)
                {
                    bool show = false;
                    foreach (var name in unfold)
                        show |= name == "all" || string.Equals(name, section.Title, StringComparison.OrdinalIgnoreCase);
                    section.Folded = !show;
                }
            }
            view.enabled = true;
        }

        public void Close()
        {
            if (view != null) view.enabled = false;
            // So a Close called from outside Update lifts the pause at once.
            UpdatePause();
        }

        void OnDestroy()
        {
            // Only the sections this panel registered are taken off, by title.
            if (rideSection != null) TuningRegistry.Unregister(RideTitle);
            if (tricksSection != null) TuningRegistry.Unregister(TricksTitle);
            if (cameraSection != null) TuningRegistry.Unregister(CameraTitle);
            if (fabricSection != null) TuningRegistry.Unregister(FabricTitle);
            // Destroyed while paused by the panel: without this the game would stay frozen.
            if (pausedByPanel && Time.timeScale == 0f) Time.timeScale = 1f;
            Available = false;
        }
    }
}
