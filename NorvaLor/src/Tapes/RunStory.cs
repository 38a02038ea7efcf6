using System;
using System.Collections.Generic;

namespace NorvaLor.Tapes
{
    /// <summary>
    /// Every occurrence in a run, each stamped with the tick it happened on: every trick as it counts, each
    /// bank and each loss of points, each BAIL (its reason) and the line's finish.
    /// </summary>
    public sealed class RunStory
    {
        readonly Func<int> tick;
        /// <summary>
        /// Bailed is set even when not listening. Clear resets it at each Begin.
        /// </summary>
        public bool Bailed { get; private set; }

        public event Action<TapeEvent> Added;

        public readonly List<TapeEvent> Events = new List<TapeEvent>(256);

        public RunStory(RunManager run, Func<int> tick)
        {
            this.tick = tick;
            var scorer = run.tracker.Scorer;
            scorer.TrickAdded += (e, pts) =>
                Add("TRICK", pts, e.label, e.family + " " + (e.linkBonus > 0 ? 1 : 0) + " " + (e.spotBonus > 0 ? 1 : 0));
            scorer.PointsBanked += (pts) => Add("BANKED", pts, "", "");
            scorer.PointsLost += (pts) => Add("LOST", pts, "", "");
            run.rider.Bailed += (r) => { Bailed = true; Add("BAIL", 0, r.ToString(), ""); };
            run.Finished += () => Add("FINISH", 0, "line", "");
        }

        public bool Listening { get; set; }
        public void Clear() { Events.Clear(); Bailed = false; }

        public void Add(string kind, int points, string text, string detail)
        {
            // Events arriving outside a recording are dropped.
            if (!Listening) return;
            var e = new TapeEvent { tick = tick(), kind = kind, points = points, text = text ?? "", detail = detail ?? "" };
            Events.Add(e);
            Added?.Invoke(e);
        }
    }
}
