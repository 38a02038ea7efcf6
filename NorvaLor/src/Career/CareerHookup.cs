using UnityEngine;

namespace NorvaLor.Career
{
    /// <summary>
    /// Bolts the career tally onto a LIVE round's seams, so every consumer
    /// agrees about what a land counts. The observers:
    ///   RailStarted / Bonked — physical touches; the rail's spot and the
    ///     bonk's kind are the touch's surface;
    ///   TrickAdded — lines with their trick NAME, the only thing a named-trick
    ///                challenge can stand on;
    ///   PointsBanked / PointsLost — the cheque, banked or broken.
    /// A Riding→Airborne transition is the take-off, stamped once per flight
    /// from Tick. The clock is INJECTED; without one it is Time.time.
    /// </summary>
    public sealed class CareerHookup : System.IDisposable
    {
        readonly RiderController rider;
        readonly ComboScorer scorer;
        readonly System.Func<float> clock;
        readonly CareerBook book;
        RideState last;

        public CareerHookup(
            RiderController rider, ComboScorer scorer, System.Func<float> clock,
            CareerBook book = null)
        {
            this.rider = rider ?? throw new System.ArgumentNullException("rider");
            this.scorer = scorer ?? throw new System.ArgumentNullException("scorer");
            // This clock stamps every touch and trick time.
            this.clock = clock ?? (() => Time.time);
            this.book = book ?? CareerBook.Gough;

            // Watcher is assigned before any event is subscribed, so no handler can run against a
            // null tally.
            Watcher = new CareerWatcher(this.book,
                CareerSwitch.RoundTwo ? CareerSponsors.Game.SpotContracts : null);

            // Seeding last from the current state keeps a rider already airborne here from
            // stamping a takeoff on the first Tick.
            last = rider.State;
            rider.RailStarted += OnRail;
            rider.Bonked += OnBonk;
            scorer.TrickAdded += OnTrick;
            scorer.PointsBanked += OnBanked;
            scorer.PointsLost += OnLost;
        }

        /// <summary>The tally. Public because a consumer may read TRICKS while
        /// the ride is live (the HUD does); finish through <see cref="Finish"/>.</summary>
        public readonly CareerWatcher Watcher;

        void OnRail(RailSlide s)
        {
            Vector3 at = rider.transform.position;
            Watcher.OnTouch(new Touch
            {
                kind = TouchKind.Slide, tag = s.spot,
                slide = s.kind.ToString(), x = at.x, z = at.z, time = clock(),
            });
        }

        void OnBonk(BonkResult b)
        {
            Watcher.OnTouch(new Touch
            {
                kind = TouchKind.Bonk, tag = b.kind,
                x = b.point.x, z = b.point.z, time = clock(),
            });
        }

        void OnTrick(TrickEvent e, int points)
        {
            Watcher.OnTrick(new CareerTrick
            {
                label = e.label, family = e.family, withSpin = e.withSpin,
                spot = e.spot, time = clock(),
            });
        }

        void OnBanked(int points) { Watcher.OnBanked(points); }
        /// <summary>
        /// The watcher gets no amount, only the fact that the line broke.
        /// </summary>
        void OnLost(int points) { Watcher.OnLost(); }

        /// <summary>Call once per frame: stamps THIS flight's take-off, the
        /// transition from riding to airborne.</summary>
        public void Tick()
        {
            RideState now = rider.State;
            // Only a Riding-to-Airborne change stamps. Other entries into the air do not, and
            // staying airborne never repeats the stamp.
            if (last == RideState.Riding && now == RideState.Airborne)
            {
                Vector3 at = rider.transform.position;
                Watcher.OnTouch(new Touch
                {
                    kind = TouchKind.Takeoff, tag = "",
                    x = at.x, z = at.z, time = clock(),
                });
            }
            last = now;
        }

        public void Restart()
        {
            Watcher.Reset();
            // Re-seeding last keeps a state change that straddles the restart from being stamped.
            last = rider.State;
        }

        /// <summary>Apply the watched ride to the save.</summary>
        public RunReport Finish(NorvaLor.Menu.MenuSave save, RunKind kind, bool underPar, bool roundWon)
        {
            // Local time, consistent with the local 06:00 day roll in CareerDailies.
            return CareerRun.Apply(book, save, RunSummary.From(Watcher, kind, underPar, roundWon),
                System.DateTime.Now, null, CareerSwitch.RoundTwo ? CareerSponsors.Game : null,
                CareerSwitch.RoundTwo);
        }

        public void Dispose()
        {
            // Removes exactly the handlers the constructor added. Until this runs, rider and
            // scorer keep references to this hookup through their events.
            rider.RailStarted -= OnRail;
            rider.Bonked -= OnBonk;
            scorer.TrickAdded -= OnTrick;
            scorer.PointsBanked -= OnBanked;
            scorer.PointsLost -= OnLost;
        }
    }
}
