using System;
using System.Collections.Generic;

namespace NorvaLor.Tapes
{
    /// <summary>
    /// How the film chooses among shots it already studied: the rule that turns each shot's measurements into one camera per shot, and that rates a
    /// frame for the poster.
    /// </summary>
    public static class FilmDirector
    {
        public const int HiddenAllowed = 1;

        /// <summary>A shot's camera may be covered by scenery no more than this and still count as clear.</summary>
        public const float CoverAllowed = 0.15f;

        /// <summary>The most cover a poster frame may have.</summary>
        public const float PosterCover = 0.02f;

        /// <summary>Added to the cost of a shot that cannot be seen clean: it outweighs every other consideration.</summary>
        public const float NotClear = 10000f;

        /// <summary>What a shot of a family the band has already shown costs, for a film that varies its cameras.</summary>
        public const float SameAsBefore = 5000f;

        /// <summary>The same, for a film that does not vary its cameras.</summary>
        public const float SameAsBeforeTrick = 300f;

        /// <summary>What each time a family was already used costs, for a film that varies its cameras.</summary>
        public const float PerUse = 40f;

        /// <summary>What a follow shot costs in a film that does not vary its cameras.</summary>
        public const float Rescue = 400f;

        /// <summary>How much the camera may travel before the travel is charged.</summary>
        public const float DeckAllowed = 0.4f;

        /// <summary>What each unit of travel beyond <see cref="DeckAllowed"/> costs.</summary>
        public const float DeckCost = 1000f;

        public const float PosterFront = 0.4f;

        /// <summary>The camera family a shot's name belongs to: a known prefix, else the name's first word.</summary>
        public static string Family(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // The longer prefixes are tested before the first-word rule, so "follow high ..."
            // counts as "drone" and not "follow", and the four "air ..." shapes stay apart instead
            // of all becoming "air".
            if (name.StartsWith("follow high") || name.StartsWith("drone")) return "drone";
            if (name.StartsWith("low front")) return "low front";
            if (name.StartsWith("side track") || name.StartsWith("ground side")) return "side";
            if (name.StartsWith("wide")) return "wide";
            if (name.StartsWith("pass")) return "pass";
            if (name.StartsWith("rail")) return "rail";
            if (name.StartsWith("air long street")) return "air street";
            if (name.StartsWith("air long below")) return "air below";
            if (name.StartsWith("air long three-quarter")) return "air three-quarter";
            if (name.StartsWith("air crane")) return "air crane";
            // Any other name's family is its first word, e.g. "orbit slow" is "orbit". A name with
            // no space, or one that starts with a space, is its own family.
            int cut = name.IndexOf(' ');
            return cut > 0 ? name.Substring(0, cut) : name;
        }

        /// <summary>Whether a shot can be seen clean for most of itself: a few hidden samples are allowed, so one candidate hiding for a frame does not
        /// refuse the whole shot.</summary>
        public static bool Clear(CamSetup s)
        {
            // Inside and outside samples are never allowed. Hidden samples may be a twentieth of
            // the samples, at least one: 60 samples allow 3, and 39 or fewer allow 1.
            return s.inside == 0 && s.outside == 0
                && s.hidden <= Math.Max(1, s.sightSamples / 20) && s.coverMax <= CoverAllowed;
        }

        /// <summary>The index of the cheapest shot, remembering only the previous shot's family.</summary>
        /// <param name="prevFamily"><see cref="Family"/> of the previous shot's camera, or none.</param>
        /// <param name="used">How often each family's camera was used so far, <see cref="PerUse"/>'s price.</param>
        /// <param name="vary">Whether the film varies its cameras.</param>
        public static int Pick(IList<CamSetup> c, string prevFamily, IDictionary<string, int> used, bool vary)
        {
            // An empty previous family means no repeat charge at all, the same as a null list.
            return PickRecent(c, string.IsNullOrEmpty(prevFamily) ? null : new[] { prevFamily }, used, vary);
        }

        /// <summary>The index of the cheapest shot; on a tie the earlier one wins.</summary>
        /// <param name="recent">The families this band has shown so far (<see cref="SameAsBefore"/>).</param>
        public static int PickRecent(IList<CamSetup> c, IList<string> recent, IDictionary<string, int> used, bool vary)
        {
            // An empty list returns -1.
            int best = -1; float bestKey = float.MaxValue;
            for (int i = 0; i < c.Count; i++)
            {
                // Each later index adds 0.01, so on an equal cost the earlier shot wins. This also
                // tips near-ties: shot 0 beats shot 5 unless shot 5 is more than 0.05 cheaper.
                float key = KeyRecent(c[i], recent, used, vary) + i * 0.01f;
                if (key < bestKey) { bestKey = key; best = i; }
            }
            return best;
        }

        /// <summary>The cost of a shot, given the family of the camera before this one.</summary>
        public static float Key(CamSetup s, string prevFamily, IDictionary<string, int> used, bool vary)
        {
            return KeyRecent(s, string.IsNullOrEmpty(prevFamily) ? null : new[] { prevFamily }, used, vary);
        }

        /// <summary>The cost of a shot, given every family its band has already shown.</summary>
        public static float KeyRecent(CamSetup s, IList<string> recent, IDictionary<string, int> used, bool vary)
        {
            string family = Family(s.name);
            // An unclear shot costs at least 10000 more, so it is only picked when every shot is
            // unclear.
            float key = s.Score + (Clear(s) ? 0f : NotClear);
            // A shot whose name is null or empty has the family "", and "" in the recent list
            // charges it.
            if (recent != null && recent.Contains(family)) key += vary ? SameAsBefore : SameAsBeforeTrick;
            // With vary, a family used 3 times adds 120.
            if (vary && used != null && used.TryGetValue(family, out int n)) key += n * PerUse;
            if (!vary && s.kind == ShotKind.Follow) key += Rescue;
            // Only travel past 0.4 is charged: a travel of 0.7 adds 0.3 x 1000 = 300.
            if (s.deckMax > DeckAllowed) key += (s.deckMax - DeckAllowed) * DeckCost;
            return key;
        }

        /// <summary>How many times this list of camera names ran the same family twice in a row.</summary>
        public static int SameKindCuts(IList<string> cameras)
        {
            int n = 0;
            for (int i = 1; i < cameras.Count; i++)
                if (!string.IsNullOrEmpty(cameras[i]) && Family(cameras[i]) == Family(cameras[i - 1])) n++;
            return n;
        }

        /// <summary>How much a picture is worth as a poster, or -1 where it cannot be one: every agent in sight and little cover is the floor, the
        /// height share (up to 0.6) and the action are the score.</summary>
        public static float PosterWorth(bool inFrame, Sight sight, float heightShare, float action)
        {
            return PosterWorth(inFrame, sight, heightShare, action, 0f);
        }

        /// <param name="front">A further share, weighed like <paramref name="action"/>.</param>
        public static float PosterWorth(bool inFrame, Sight sight, float heightShare, float action, float front)
        {
            if (!inFrame || !sight.AllSeen || sight.cover > PosterCover) return -1f;
            // The score runs from 0 to 1.4 for a non-negative height share. For example, height
            // share 0.8, action 0.5 and front 0 give 0.6 + 0.2 = 0.8.
            return Math.Min(heightShare, 0.6f) + 0.4f * Math.Max(0f, Math.Min(1f, action))
                + 0.4f * Math.Max(0f, Math.Min(1f, front));
        }
    }
}
