using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// The HUD's moment line: the announcement a landed trick gets, and the
    /// banked or lost result that follows it, each with its own hold-and-fade.
    /// <see cref="Tag"/> is the trick's second word ("Board Slide · Merry-Go-Round")
    /// and <see cref="Link"/> marks a linked trick; the label and the tag lay
    /// out differently, so they travel split.
    /// </summary>
    public sealed class TrickCallout
    {
        /// <summary>Seconds the tick+name hold at full strength after a trick lands.</summary>
        public const float HoldTime = 2.0f;
        /// <summary>Seconds a line takes to fade to empty once its hold ends.</summary>
        public const float FadeTime = 0.35f;
        /// <summary>Seconds the banked or lost result holds at full strength.</summary>
        public const float ResultTime = 1.6f;
        /// <summary>How many run lines the chain shows newest-last, older ones folded to "…".</summary>
        public const int ChainMax = 4;
        /// <summary>Join between chain lines on the readout's one row.</summary>
        public const string ChainJoin = "  ›  ";

        public string Name { get; private set; } = "";
        public string Tag { get; private set; } = "";
        public int Points { get; private set; }
        public bool Link { get; private set; }
        public bool NewSpot { get; private set; }
        public string Result { get; private set; } = "";
        public bool ResultLost { get; private set; }

        /// <summary>
        /// Starts far enough back that both alphas read 0 before the first event.
        /// </summary>
        float trickAt = -1000f;
        float resultAt = -1000f;

        /// <summary>
        /// Announces a landed trick now, clearing any result still showing.
        /// </summary>
        public void OnTrick(string name, int points, bool link, float now,
                            string tag = "", bool newSpot = false)
        {
            Name = name ?? "";
            Points = points;
            Link = link;
            Tag = tag ?? "";
            NewSpot = newSpot;
            trickAt = now;
            resultAt = -1000f;      // a fresh trick supersedes an old result
            Result = "";
        }

        /// <summary>Announces a banked run total, at the moment Bank paid it.</summary>
        public void OnBanked(int points, float now)
        {
            // The banked text carries PointsText's plus sign; the lost text does not.
            Result = "Banked " + PointsText(points);
            ResultLost = false;
            resultAt = now;
            // End the tick's hold now so it fades out as the result comes in.
            trickAt = Mathf.Min(trickAt, now - HoldTime);
        }

        /// <summary>Announces a lost combo, at the moment it was lost.</summary>
        public void OnLost(int points, float now)
        {
            Result = "Combo lost  " + points.ToString("N0", Inv);
            ResultLost = true;
            resultAt = now;
            // Min, as in OnBanked, only moves the hold's end earlier: a trick already fading or
            // gone stays so, and one still held starts its 0.35 s fade now.
            trickAt = Mathf.Min(trickAt, now - HoldTime);
        }

        /// <summary>The tick and name's opacity now.</summary>
        public float TrickAlpha(float now) => Fade(now - trickAt, HoldTime);

        /// <summary>The banked or lost result's opacity now.</summary>
        public float ResultAlpha(float now)
            => Result.Length == 0 ? 0f : Fade(now - resultAt, ResultTime);

        /// <summary>
        /// Full strength through the hold, then linear to zero over FadeTime. With the 2.0 s hold,
        /// age 2.175 gives 0.5 and any age of 2.35 or more gives 0.
        /// </summary>
        static float Fade(float age, float hold)
        {
            if (age < 0f) return 0f;          // event is later than now: hidden.
            // Inclusive, so the hold's last instant is still full strength.
            if (age <= hold) return 1f;
            return Mathf.Clamp01(1f - (age - hold) / FadeTime);
        }

        /// <summary>
        /// Splits a trailing " · tag" off the name ("Board Slide · Merry-Go-Round":
        /// the name before the dot, the tag with its separator after it).  When
        /// the name does not end in the tag, the name comes back whole and the
        /// tag empty.
        /// </summary>
        public static (string name, string tag) SplitTag(string name, string tag)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(tag))
                return (name ?? "", "");
            // The tag must follow " · " with single spaces and match ordinally; the returned tag
            // keeps that separator.
            string suffix = " · " + tag;
            return name.EndsWith(suffix, StringComparison.Ordinal)
                ? (name.Substring(0, name.Length - suffix.Length), suffix)
                : (name, "");
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Points with a leading plus and invariant digit grouping.
        /// </summary>
        public static string PointsText(int points) => "+" + points.ToString("N0", Inv);

        /// <summary>
        /// The multiplier after a multiplication sign.
        /// </summary>
        public static string MultiplierText(int multiplier)
            => "×" + multiplier.ToString(Inv);

        /// <summary>
        /// The readout's chain: labels oldest-first joined by
        /// <see cref="ChainJoin"/>, the oldest folded behind "…" once there are
        /// more than <paramref name="max"/> of them.
        /// </summary>
        public static string ChainText(IReadOnlyList<string> labels, int max = ChainMax)
        {
            // Unlike StreetHudText.Chain, this folds by count only, keeps the labels' case and has
            // no width budget: six labels a to f at max 4 give "…  ›  c  ›  d  ›  e  ›  f".
            if (labels == null || labels.Count == 0 || max <= 0) return "";
            int from = Mathf.Max(0, labels.Count - max);
            var sb = new StringBuilder();
            if (from > 0) sb.Append('…').Append(ChainJoin);
            for (int i = from; i < labels.Count; i++)
            {
                if (i > from) sb.Append(ChainJoin);
                sb.Append(labels[i]);
            }
            return sb.ToString();
        }
    }
}
