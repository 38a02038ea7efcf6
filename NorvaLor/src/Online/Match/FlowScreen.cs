/*
 * Holds the text of one flow screen (a title, body lines, a focus index and a list of key prompts)
 * and renders the prompts for whichever control family is active. PromptLine asks FlowKeys.Word
 * for each prompt's button word, puts it before the label and joins the pairs into one line.
 */
using System.Collections.Generic;

namespace NorvaLor.Online.Match
{
    public readonly struct FlowPrompt
    {
        public readonly FlowKey Key;
        public readonly string Label;
        public FlowPrompt(FlowKey key, string label) { Key = key; Label = label; }
    }

    public sealed class FlowScreen
    {
        /// <summary>
        /// Each pair is word, two spaces, label, and pairs are joined by three spaces. For example,
        /// Confirm "OK" and Back "LEAVE" on Xbox give "A  OK   B  LEAVE". An empty Prompts list
        /// gives "".
        /// </summary>
        public string PromptLine(ControlFamily f)
        {
            var parts = new List<string>(Prompts.Count);
            foreach (var p in Prompts) parts.Add(FlowKeys.Word(p.Key, f) + "  " + p.Label);
            return string.Join("   ", parts);
        }
        public string Title = "";
        public readonly List<string> Lines = new List<string>();
        public int Focus = -1;
        public readonly List<FlowPrompt> Prompts = new List<FlowPrompt>();
    }

    public static class FlowKeys
    {
        public static string Word(FlowKey k, ControlFamily f)
        {
            bool kb = f == ControlFamily.Keyboard;
            bool ps = f == ControlFamily.PlayStation;
            bool xb = f == ControlFamily.Xbox;
            // Keyboard, PlayStation and Xbox get their own words, and every other family falls
            // through to the generic compass names. A key not listed here returns "".
            switch (k)
            {
                case FlowKey.Confirm: return kb ? "ENTER" : ps ? "X" : xb ? "A" : "SOUTH";
                case FlowKey.Back: return kb ? "ESC" : ps ? "CIRCLE" : xb ? "B" : "EAST";
                case FlowKey.Pause: return kb ? "ESC" : ps ? "OPTIONS" : xb ? "MENU" : "START";
                case FlowKey.Up:
                // Up and Down share one word, so prompts for both read the same.
                case FlowKey.Down: return kb ? "W / S" : "D-PAD";
                case FlowKey.Ready: return kb ? "G" : ps ? "TRIANGLE" : xb ? "Y" : "NORTH";
                case FlowKey.Start: return kb ? "T" : ps ? "SQUARE" : xb ? "X" : "WEST";
                case FlowKey.HoldLeave: return kb ? "HOLD X" : ps ? "HOLD L1" : xb ? "HOLD LB" : "HOLD L SHOULDER";
                case FlowKey.Restart: return kb ? "R" : ps ? "CREATE" : xb ? "VIEW" : "SELECT";
                default: return "";
            }
        }
    }
}
