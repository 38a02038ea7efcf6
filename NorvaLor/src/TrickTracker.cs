using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// Composes tricks from what the rider did and scores the combo. The rider owns the clock; this
    /// only listens. Listener order: the rider's first airborne frame fires before this tracker's, so
    /// the scorer's multiplier still belongs to the flight that just ended when the trick is banked.
    ///
    /// ResetRun is driven by the director so the label, the scorer, and the upgrade bonuses all
    /// share one attempt id (Docs/ACCEPTANCE_UI_ACT.md: no stale results).
    /// </summary>
    [DefaultExecutionOrder(10)]
    public class TrickTracker : MonoBehaviour
    {
        public TrickTuning tricks = new TrickTuning();
        public RiderController rider;

        public ComboScorer Scorer { get; private set; }
        public TrickComposer Composer { get; private set; }

        public int RunId => Composer.RunId;
        public string ProvisionalLabel => Composer.ProvisionalLabel;

        void Awake()
        {
            // The scorer is built first because the composer is handed it. The rider, scorer and
            // composer all get this one tuning instance, so inspector edits reach all three.
            Scorer = new ComboScorer(tricks);
            Composer = new TrickComposer(tricks, Scorer);
            rider.Tricks = tricks;
            // These subscriptions must match the ones removed in OnDestroy. A handler left
            // attached keeps a destroyed tracker's composer receiving rider events.
            rider.Bonked += Composer.OnBonk;
            rider.AirEnded += Composer.OnAirEnded;
            rider.RailEnded += Composer.OnRailEnded;
            rider.LandingCommitted += Composer.OnLandingCommitted;
            rider.ButterEnded += Composer.OnButterEnded;
            rider.Bailed += OnBailed;
            rider.Pushed += Composer.OnPushed;
            rider.Takeoff += OnTakeoff;
            FlatTracker.Attach(this);
        }

        void OnDestroy()
        {
            // Nothing to detach when Awake never ran or the rider is already gone.
            if (rider == null || Composer == null) return;
            rider.AirEnded -= Composer.OnAirEnded;
            rider.RailEnded -= Composer.OnRailEnded;
            rider.LandingCommitted -= Composer.OnLandingCommitted;
            rider.ButterEnded -= Composer.OnButterEnded;
            rider.Bailed -= OnBailed;
            rider.Pushed -= Composer.OnPushed;
            rider.Takeoff -= OnTakeoff;
            rider.Bonked -= Composer.OnBonk;
        }

        public void ResetRun(int runId)
        {
            Composer.ResetRun(runId);
        }

        void FixedUpdate()
        {
            // Rail grinds extend the combo too (Docs/JIB_SPEC.md §2f): the flight machine and the
            // grind machine are one combo, so gate the scorer on both. So does a butter (§2c).
            var state = rider.State;
            // Set before Tick so this frame's state decides. While airborne, grinding, buttering
            // or held by FlatTracker, the scorer stays suspended.
            Scorer.Suspended = state == RideState.Airborne || state == RideState.Grinding
                || rider.ButterSuspendsCombo
                || FlatTracker.HoldsCombo(rider);
            Scorer.Tick(Time.fixedDeltaTime);
        }

        /// <summary>
        /// The segment index is not needed here; the composer's takeoff handler takes no arguments.
        /// </summary>
        void OnTakeoff(int segmentIndex)
        {
            Composer.OnTakeoff();
        }

        void OnBailed(BailReason reason)
        {
            Composer.OnBailed();
        }
    }
}
