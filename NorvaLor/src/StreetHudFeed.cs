/*
 * Each frame, once other scripts have run, this copies the current values of the run manager,
 * rider, trick tracker and scorer into one HudFacts and passes it to StreetHudModel.Frame.
 * Meanwhile a ScorerLink feeds the scorer's broadcasts into the same model. References left empty
 * are filled from RunManager.Instance on enable, and again each LateUpdate until run, rider and
 * tracker all exist.
 */
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// Scene-side wiring for <see cref="StreetHudModel"/>: record the scorer's broadcasts and
    /// read the run's facts once per frame.
    /// </summary>
    /// <remarks>
    /// Runs late (<see cref="DefaultExecutionOrderAttribute"/>) so the menu, controls presence,
    /// Autopilot and the trick tracker have all settled before anything is read.
    /// </remarks>
    [DefaultExecutionOrder(900)]
    public class StreetHudFeed : MonoBehaviour
    {
        public RunManager run;
        public RiderController rider;
        public TrickTracker tracker;
        public RiderInput input;

        public StreetHudModel Model { get; } = new StreetHudModel();
        public ControlKeys Keys { get; } = new ControlKeys();
        private ScorerLink link;

        private void Awake()
        {
            // The run id and the clock are passed as lambdas, so they are read at each call. The
            // id is 0 while run is null, and Model.Frame ignores any runId of 0 or less.
            link = new ScorerLink(Model, () => run != null ? run.RunId : 0, () => UiClock.Now);
        }

        private void OnEnable()
        {
            Resolve();
            // With no tracker yet, this binds null. LateUpdate rebinds as soon as tracker.Scorer
            // differs from link.Bound.
            link.Bind(tracker != null ? tracker.Scorer : null);
        }

        private void OnDisable() => link?.Unbind();
        private void OnDestroy() => link?.Unbind();

        private void Resolve()
        {
            if (run == null) run = RunManager.Instance;
            // Without a run there is nowhere to take the other references from, so they stay
            // empty.
            if (run == null) return;
            if (rider == null) rider = run.rider;
            if (tracker == null) tracker = run.tracker;
            if (input == null) input = run.input;
        }

        private void LateUpdate()
        {
            // Resolve runs only while one of these three is missing, and the frame is skipped
            // until all of them exist. Input may stay null.
            if (run == null || rider == null || tracker == null)
            {
                Resolve();
                if (run == null || rider == null || tracker == null) return;
            }

            // This is a reference comparison, so a replaced scorer object is always rebound before
            // its values are read below.
            if (!ReferenceEquals(tracker.Scorer, link.Bound))
                link.Bind(tracker.Scorer);

            // While Autopilot is active, the hide toggle and key polling are skipped, and
            // controlsHeld is forced to false.
            if (!Autopilot.Active)
            {
                if (input != null && input.HideHudPressed) Model.ToggleHidden();
                ControlFamilyReader.Poll(Keys);
            }

            var scorer = tracker.Scorer;
            var menu = run.Menu;
            // With no tuning, pushMax falls back to the current charge count.
            var f = new HudFacts
            {
                mode = run.Mode,
                runId = run.RunId,
                runTime = run.RunTime,
                parTime = run.parTime,
                banked = scorer.Banked,
                pending = scorer.PendingTotal,
                multiplier = scorer.Multiplier,
                comboActive = scorer.Active,
                grace01 = scorer.Grace01,
                suspended = scorer.Suspended,
                labels = scorer.Labels,
                provisional = tracker.ProvisionalLabel,
                pushCharges = rider.PushCharges,
                pushMax = rider.tuning != null ? rider.tuning.pushCharges : rider.PushCharges,
                pushTooFast = rider.PushTooFast,
                pushLimit = rider.PushSpeedLimit,
                speed = rider.Speed,
                bailed = rider.State == RideState.Bailed,
                bailReason = rider.LastBailReason,
                finalScore = run.FinalScore,
                madeTrain = run.MadeTrain,
                sessionBest = run.SessionBest,
                menuFocus = menu.Focus,
                menuControls = menu.ControlsOpen,
                menuFocusMoves = menu.FocusMoves,
                controlsHeld = input != null && input.ControlsHeld && !Autopilot.Active,
                mainMenu = run.MainMenuOffered,
                stationOffered = run.StationOffered,
            };
            // This uses the same UiClock.Now that the link stamps broadcasts with, so broadcast
            // times and frame times share one timeline.
            Model.Frame(f, UiClock.Now);
        }
    }
}
