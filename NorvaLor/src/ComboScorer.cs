using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor
{
    // THPS-style combo: tricks landed inside one run are worth more together, and a fall
    // throws the combo's unbanked points away. A combo keeps growing while tricks arrive
    // within `graceTime` seconds of each other (link bonus per trick + a multiplier per
    // distinct family); once the rider stops scoring for that long, the combo banks.
    //
    // Plain logic, not a MonoBehaviour: callers feed it tricks and read its events and properties.
    public class ComboScorer
    {
        readonly TrickTuning tuning;

        public int Banked { get; private set; }
        public int PendingBase { get; private set; }
        public bool Active { get; private set; }
        // Frozen grace: while set, Tick() does nothing, so a combo held open by an ongoing
        // hold (a grind) won't lapse just from how long it's been sustained — only once the
        // hold ends does the normal grace countdown resume. AddTrick() still resets the clock
        // normally, so a trick landed mid-hold and then dismounted still gets its reset.
        public bool Suspended { get; set; }

        /// <summary>
        /// The count of distinct families, kept within 1..maxMultiplier. For example, 3 families
        /// with a max of 5 gives ×3.
        /// </summary>
        public int Multiplier => Mathf.Clamp(families.Count, 1, tuning.maxMultiplier);
        /// <summary>
        /// The multiplier covers the whole pending base, bonuses included.
        /// </summary>
        public int PendingTotal => Mathf.RoundToInt(PendingBase * Multiplier);

        // 1 = just scored, 0 = about to bank. Reads (only) while Active.
        public float Grace { get; private set; }
        /// <summary>
        /// A zero graceTime reads as 0.
        /// </summary>
        public float Grace01 => tuning.graceTime > 0 ? Mathf.Clamp01(Grace / tuning.graceTime) : 0;

        // Display names for the current combo's tricks and bonuses, in order.
        public IReadOnlyList<string> Labels => labels;

        public event Action<int> PointsBanked;
        public event Action<int> PointsLost;
        public event Action<string, int> TrickScored;
        public event Action<TrickEvent, int> TrickAdded;

        readonly HashSet<TrickFamily> families = new HashSet<TrickFamily>();
        readonly Dictionary<string, int> repeats = new Dictionary<string, int>();
        readonly HashSet<string> seenIds = new HashSet<string>();
        readonly List<string> labels = new List<string>();

        public ComboScorer(TrickTuning tuning) { this.tuning = tuning; }

        // Returns points this trick is worth (base × repeat scale + link bonus + spot bonus).
        public int AddTrick(TrickEvent e)
        {
            // Claim the trick's identity first: catch-up must not score it twice.
            if (!string.IsNullOrEmpty(e.id) && !seenIds.Add(e.id)) return 0;

            // A trick with an empty id skips the duplicate check. Repeats count per key within the
            // current combo only.
            repeats.TryGetValue(e.key, out int prior);
            repeats[e.key] = prior + 1;

            // The prior count indexes repeatScale, and its last entry holds for every later
            // repeat. For example, with {1, 0.5, 0.25} the fourth landing scales by 0.25.
            float scale = tuning.repeatScale[Mathf.Min(prior, tuning.repeatScale.Length - 1)];
            // Negative link and spot bonuses count as 0. The base is not floored.
            int points = Mathf.RoundToInt(e.basePoints * scale) + Mathf.Max(0, e.linkBonus) + Mathf.Max(0, e.spotBonus);

            PendingBase += points;
            families.Add(e.family);
            // A spun trick also counts the spin family toward the multiplier.
            if (e.withSpin) families.Add(TrickFamily.Spin);
            labels.Add(e.label);
            Active = true;
            // Each trick refills the grace to its full length.
            Grace = tuning.graceTime;

            TrickScored?.Invoke(e.label, points);
            TrickAdded?.Invoke(e, points);
            return points;
        }

        // A bonus with no base of its own — holding a grind past its floor is worth a little more
        // the longer it's held. Only counts while a combo is already open (you can't start one with
        // just a bonus), and rides the combo's multiplier like anything else.
        public void AddBonus(int points, string label)
        {
            if (!Active) return;
            PendingBase += points;
            labels.Add(label);
            Grace = tuning.graceTime;   // a held trick is in progress — hold the combo open, don't let it lapse
        }

        // `dt` is a real (unscaled) delta, so the combo ignores hit-stop and slow-mo.
        public void Tick(float dt)
        {
            if (!Active || Suspended) return;
            Grace -= dt;
            if (Grace <= 0f) Bank();
        }

        /// <summary>
        /// Awards the pending total at the current multiplier and closes the combo. It returns 0
        /// when no combo is open.
        /// </summary>
        public int Bank()
        {
            if (!Active) return 0;
            int awarded = PendingTotal;
            Banked += awarded;
            ClearCombo();
            PointsBanked?.Invoke(awarded);
            return awarded;
        }

        /// <summary>
        /// Throws the open combo away. Banked is unchanged.
        /// </summary>
        public int Bail()
        {
            if (!Active) return 0;
            int lost = PendingTotal;
            ClearCombo();
            PointsLost?.Invoke(lost);
            return lost;
        }

        // New run: wipe the session banked score to zero and forget every trick already
        // scored this run, so replaying a trick doesn't count it a second time.
        public void ResetRun()
        {
            Banked = 0;
            ClearCombo();
            // Ids are cleared only here, not when a combo ends, so an id stays claimed for the
            // whole run.
            seenIds.Clear();
        }

        void ClearCombo()
        {
            PendingBase = 0;
            Active = false;
            Grace = 0f;
            // Suspended is left alone on purpose: it isn't combo state but a ride condition.
            families.Clear();
            // Clearing repeats here means the repeat penalty starts over with each combo.
            repeats.Clear();
            labels.Clear();
        }
    }
}
