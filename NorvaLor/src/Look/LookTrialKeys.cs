using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using NorvaLor.Online;

namespace NorvaLor.Look
{
    /// <summary>
    /// Which post-processing pass each look-trial key controls, plus the all-off, HDR,
    /// paper white and legend keys. The passes are independent: any subset of them may
    /// be on at once. Pure, so the mapping is testable without a board.
    /// </summary>
    public static class LookTrialKeys
    {
        /// <summary>Order the numbered keys are drawn in.</summary>
        public static readonly string[] Order =
            { "lens", "speedcam", "dof", "grain", "flare", "light", "bounce" };

        /// <summary>Passes with no number: dropped from the pass order, so no key is
        /// spent on turning one of them on or off.</summary>
        public static readonly string[] Hidden = { "flare", "bounce" };

        /// <summary>Top-row keys, one per numbered pass, in Order.</summary>
        public static readonly Key[] PassKeys =
        {
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7,
            Key.Digit8, Key.Digit9
        };

        /// <summary>Turns every pass off.</summary>
        public const UnityEngine.InputSystem.Key AllOffKey = UnityEngine.InputSystem.Key.Digit0;

        /// <summary>The display output.</summary>
        public const Key HdrKey = Key.U;

        /// <summary>Paper white stepping keys.</summary>
        public const Key PaperDownKey = Key.Minus, PaperUpKey = Key.Equals;

        /// <summary>Hides and shows the legend block.</summary>
        public const Key LegendKey = Key.I;

        /// <summary>Paper white step, nits per press, and its useful range.</summary>
        public const float PaperStep = 20f, PaperLeast = 80f, PaperMost = 400f;

        /// <summary>The shown pass order: known passes once each in Order, then any known
        /// pass not in Order, alphabetically. Hidden passes and names absent from known
        /// are dropped rather than padded.</summary>
        public static List<string> PassOrder(IEnumerable<string> known)
        {
            // Null known counts as empty, and the ordinal set collapses duplicates, so a pass
            // listed twice still gets one key.
            var k = new HashSet<string>(known ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Hidden passes leave before ordering, so they never take a digit or an unkeyed row.
            k.ExceptWith(Hidden);
            List<string> o = Order.Where(k.Contains).ToList();
            // Passes outside Order follow it, sorted ordinally: known {"grain", "zeta", "alpha",
            // "flare"} gives grain, alpha, zeta.
            o.AddRange(k.Where(p => Array.IndexOf(Order, p) < 0).OrderBy(p => p, StringComparer.Ordinal));
            return o;
        }

        /// <summary>What the legend prints for a pass: the game's own item titles, so
        /// the screen and the menus agree without a glossary between them.</summary>
        public static string Name(string pass)
        {
            switch (pass)
            {
                case "lens": return "MOTION BLUR";
                case "speedcam": return "SPEED CAMERA";
                case "dof": return "DEPTH OF FIELD";
                case "grain": return "FILM GRAIN";
                case "flare": return "LENS FLARE";
                case "light": return "REFLECTIONS";
                case "bounce": return "BOUNCE LIGHT";
                // Any other pass prints its own name upper-cased, and a null one prints empty.
                default: return (pass ?? "").ToUpperInvariant();
            }
        }

        /// <summary>The key's printed word in the legend, one word a key.</summary>
        public static string Word(UnityEngine.InputSystem.Key k)
        {
            // Relies on Digit1 to Digit9 being consecutive in Key: Digit4 gives 4 - 1 + 1 = 4.
            if (k >= Key.Digit1 && k <= Key.Digit9) return ((int)k - (int)Key.Digit1 + 1).ToString();
            switch (k)
            {
                case Key.Minus: return "-";
                case Key.Equals: return "=";
                case Key.Digit0: return "0";
                default: return k.ToString().ToUpperInvariant();
            }
        }

        /// <summary>Every key, in printing order: the numbered passes from 1, then all
        /// off, HDR, paper down and up, hide.</summary>
        public static List<LookTrialKey> Table(IEnumerable<string> known)
        {
            var t = new List<LookTrialKey>();
            List<string> order = PassOrder(known);
            // Passes past the ninth get no key here. Unkeyed lists them from the same order, so
            // the two never overlap.
            for (int i = 0; i < order.Count && i < PassKeys.Length; i++)
                t.Add(new LookTrialKey { Key = PassKeys[i], Word = Word(PassKeys[i]), Action = LookTrialAction.Pass, Pass = order[i] });
            t.Add(new LookTrialKey { Key = Key.Digit0, Word = Word(Key.Digit0), Action = LookTrialAction.AllOff });
            t.Add(new LookTrialKey { Key = Key.U, Word = Word(Key.U), Action = LookTrialAction.Hdr });
            t.Add(new LookTrialKey { Key = Key.Minus, Word = Word(Key.Minus), Action = LookTrialAction.PaperDown });
            t.Add(new LookTrialKey { Key = Key.Equals, Word = Word(Key.Equals), Action = LookTrialAction.PaperUp });
            t.Add(new LookTrialKey { Key = Key.I, Word = Word(Key.I), Action = LookTrialAction.Legend });
            return t;
        }

        /// <summary>Known passes beyond the numbered ones, in pass order: listed in the
        /// legend so every on pass has a row, without a key.</summary>
        public static List<string> Unkeyed(IEnumerable<string> known)
        {
            // Skips as many passes as there are digit keys, matching the cut in Table.
            return PassOrder(known).Skip(PassKeys.Length).ToList();
        }

        /// <summary>The active set after a toggle: adds the pass if absent, removes it if
        /// present. Pure, so the keys' behaviour is testable without a board.</summary>
        public static List<string> Flip(IEnumerable<string> active, string pass)
        {
            var outcome = new List<string>(active ?? Array.Empty<string>());
            // A pass present twice in active loses only one copy, so it stays on after the flip.
            if (!outcome.Remove(pass)) outcome.Add(pass);
            return outcome;
        }

        /// <summary>One paper white step from the current one, clamped to the range.</summary>
        public static float Nudge(float paperWhite, int sign)
        {
            // Only the sign of sign counts, so +5 still steps once, and 0 leaves the value but
            // still clamps. 390 stepped up gives 410, clamped to 400, and 70 with 0 gives 80.
            return Math.Max(PaperLeast, Math.Min(PaperMost, paperWhite + Math.Sign(sign) * PaperStep));
        }
    }
}
