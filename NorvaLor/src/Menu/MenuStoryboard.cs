using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorvaLor.Menu {
    /// <summary>
    /// The menu storyboard: a recording of the main-menu intro as a frame-indexed script of named menu presses,
    /// each turned into a press on the game's button contract.
    /// </summary>
    public static class MenuStoryboard {
        /// <summary>One beat: a press key and the movie time at which it is pressed. Immutable.</summary>
        public struct Beat {
            public float t;
            public string key;
            public Beat(float t, string key) { this.t = t; this.key = key; }
        }

        /// <summary>The movie's length (s).</summary>
        public const float Length = 40.600f;
        /// <summary>The back-to-menu movie time (s).</summary>
        public const float BackToMenu = 38.400f;
        /// <summary>Frames per second of a storyboard's clock.</summary>
        public const int Rate = 60;

        /// <summary>
        /// A storyboard's frame at movie time <paramref name="t"/> -- the round-to-nearest frame.
        /// </summary>
        public static int FrameOf(float t) {
            // Math.Round rounds half to even, so a beat exactly half a frame off goes to the even
            // frame: 1.9 s is 114, and a time giving 114.5 also lands on 114.
            return (int)Math.Round(t * Rate);
        }

        /// <summary>
        /// One script press, by name. An unknown key throws.
        /// </summary>
        public static MenuPresses Press(string key) {
            // Matching is ordinal and case-sensitive, so "Down" throws.
            switch (key) {
                case "down":        return new MenuPresses { vertical = 1 };
                case "up":          return new MenuPresses { vertical = -1 };
                case "right":       return new MenuPresses { horizontal = 1 };
                case "left":        return new MenuPresses { horizontal = -1 };
                case "ok":          return new MenuPresses { confirm = true };
                case "back":        return new MenuPresses { back = true };
                case "f":           return new MenuPresses { confirmRider = true };
                default:            throw new ArgumentException(
                                        $"no press \"{key}\"");
            }
        }

        /// <summary>Every press whose beat is on <paramref name="frame"/> -- <see cref="Script"/>'s order.</summary>
        public static IEnumerable<MenuPresses> PressesAt(int frame) {
            // This scans the whole script on every call. Beats that round to the same frame are
            // all yielded. An unknown key throws only once the sequence is enumerated.
            foreach (Beat beat in Script)
                if (FrameOf(beat.t) == frame)
                    yield return Press(beat.key);
        }

        /// <summary>
        /// The storyboard's still-section shot times, parsed from a command line: the space- or comma-separated
        /// list following a <c>-menuStoryboardShots</c> flag, up to the next argument that starts with "-" and is
        /// not a number. Without the flag the defaults are used; with it, only the listed times. Times outside
        /// 0 to <see cref="Length"/> are dropped; the order and duplicates the caller gave pass through.
        /// </summary>
        public static List<float> ParseShots(string[] args) {
            var shots = new List<float>();
            // Only the first flag counts, and it must match exactly, including case.
            int flag = Array.IndexOf(args, "-menuStoryboardShots");
            if (flag < 0) {
                // This copies into a new list, so callers can edit the result without changing
                // DefaultShots.
                shots.AddRange(DefaultShots);
                return shots;
            }

            // Scanning stops at the next argument that starts with "-" and does not parse, so a
            // negative number such as "-2" is read as a value and then dropped by the range check.
            // A flag with nothing after it gives an empty list, not the defaults.
            for (int i = flag + 1;
                 i < args.Length && !(args[i].StartsWith("-", StringComparison.Ordinal) &&
                     !float.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture,
                         out _));
                 i++) {
                // Both separators are accepted so "1.5,2" and a quoted "1.5 2" read the same.
                // Under the invariant culture "1,5" becomes 1 and 5, not 1.5. Parts that do not
                // parse are skipped without error.
                foreach (string part in args[i].Split(new[] { ' ', ',' },
                             StringSplitOptions.RemoveEmptyEntries))
                    if (float.TryParse(part, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out float t) &&
                        t >= 0f && t <= Length)
                        shots.Add(t);
            }

            return shots;
        }

        /// <summary>
        /// The script, in movie time. Keys are named, never indexed.
        /// </summary>
        public static readonly Beat[] Script = {
            new Beat(1.9f, "down"), new Beat(2.5f, "down"), new Beat(3.2f, "ok"),
            new Beat(5.0f, "right"), new Beat(5.55f, "down"), new Beat(6.05f, "down"), new Beat(6.7f, "ok"),
            new Beat(7.8f, "left"), new Beat(9.1f, "down"), new Beat(9.7f, "right"), new Beat(10.2f, "down"),
            new Beat(10.7f, "down"), new Beat(11.3f, "ok"),
            new Beat(12.4f, "left"), new Beat(12.8f, "down"), new Beat(14.7f, "right"), new Beat(15.2f, "down"),
            new Beat(15.8f, "ok"), new Beat(16.9f, "left"),
            new Beat(17.4f, "f"),
            new Beat(21.4f, "back"),
            new Beat(22.6f, "down"), new Beat(23.1f, "ok"), new Beat(26.2f, "back"),
            new Beat(26.9f, "down"), new Beat(27.3f, "ok"),
            new Beat(28.0f, "right"), new Beat(28.5f, "down"), new Beat(28.9f, "down"),
            new Beat(29.7f, "left"),
            new Beat(30.7f, "ok"),
            new Beat(32.6f, "back"), new Beat(33.1f, "back"), new Beat(33.9f, "up"),
            new Beat(34.15f, "up"), new Beat(34.4f, "up"), new Beat(34.65f, "up"), new Beat(35.4f, "ok"),
        };

        /// <summary>
        /// The default still-section shot times, in command-line order.
        /// </summary>
        public static readonly float[] DefaultShots = {
            0.3f, 1.6f, 2.0f, 2.7f, 3.3f, 3.55f, 4.6f, 5.7f, 6.3f, 6.95f, 7.6f,
            10.6f, 11.6f, 13.25f, 15.95f, 17.6f, 18.6f,
            21.5f, 21.75f,
            24.5f, 28.1f,
            31.5f, 35.0f,
            35.55f,
        };
    }
}
