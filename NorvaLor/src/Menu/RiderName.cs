using System.Text;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// The skater's name — twelve spaces to fill, the letters on a strip to go
    /// round. The strip is one full turn of thirty-eight: twenty-six, the ten
    /// numbers, space, hyphen.
    public sealed class RiderName
    {
        public const int MaxLength = 12;
        public const string Strip = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 -";
        public const string SpaceWord = "SPACE";

        private readonly string defaultName;
        private readonly StringBuilder typed = new StringBuilder(MaxLength);

        public RiderName(string defaultName)
        {
            this.defaultName = defaultName;
        }

        public bool Editing { get; private set; }
        public int PickIndex { get; private set; }

        /// The name last kept; empty while none is.
        public string Kept { get; private set; } = "";

        public string Shown => Kept.Length > 0 ? Kept : defaultName;
        public bool HasKept => Kept.Length > 0;
        public string Typed => typed.ToString();
        public int TypedLength => typed.Length;

        /// The letter as the name holds it, or '\0' when it has no place there.
        public static char Allowed(char c)
        {
            // Only ASCII lower case is raised; any other letter is refused.
            if (c >= 'a' && c <= 'z') c = (char)(c - 'a' + 'A');
            bool letter = c >= 'A' && c <= 'Z';
            bool digit = c >= '0' && c <= '9';
            return letter || digit || c == ' ' || c == '-' ? c : '\0';
        }

        /// Only the allowed letters, at most twelve, without outer spaces.
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char raw in s)
            {
                char c = Allowed(raw);
                if (c != '\0' && sb.Length < MaxLength) sb.Append(c);
            }
            // Cut to twelve before trimming, so leading spaces use up places: two spaces then
            // twelve letters keep ten letters.
            return sb.ToString().Trim();
        }

        public void Load(string saved) => Kept = Clean(saved);

        public void Begin()
        {
            Editing = true;
            typed.Clear();
            // Editing starts from the kept name, with the strip back at its first letter.
            typed.Append(Kept);
            PickIndex = 0;
        }

        public bool Put(char ch)
        {
            if (!Editing) return false;
            char c = Allowed(ch);
            if (c == '\0' || typed.Length >= MaxLength) return false;
            // A name does not start with a space.
            if (c == ' ' && typed.Length == 0) return false;
            typed.Append(c);
            return true;
        }

        public bool Out()
        {
            if (!Editing || typed.Length == 0) return false;
            typed.Length--;
            return true;
        }

        /// Turns the strip by `step`, round and round.
        public void Pick(int step)
        {
            int n = Strip.Length;
            // The double modulo keeps negative steps in range: Pick(-1) from 0 gives 37, the
            // hyphen.
            PickIndex = ((PickIndex + step) % n + n) % n;
        }

        public bool PutPicked() => Put(Strip[PickIndex]);

        /// Keeps what is typed; false when nothing of it is left.
        public bool Keep()
        {
            if (!Editing) return false;
            string name = Clean(typed.ToString());
            // Editing stays on, so typing can go on.
            if (name.Length == 0) return false;
            Kept = name;
            Editing = false;
            return true;
        }

        public void Leave()
        {
            Editing = false;
            typed.Clear();
        }

        private static string Entry(int i)
        {
            int n = Strip.Length;
            char c = Strip[(i % n + n) % n];
            // A space is shown as a word so it can be seen on the strip.
            return c == ' ' ? SpaceWord : c.ToString();
        }

        public string PickLetter => Entry(PickIndex);

        public string PickBefore =>
            Entry(PickIndex - 4) + "  " + Entry(PickIndex - 3) + "  " +
            Entry(PickIndex - 2) + "  " + Entry(PickIndex - 1);

        public string PickAfter =>
            Entry(PickIndex + 1) + "  " + Entry(PickIndex + 2) + "  " +
            Entry(PickIndex + 3) + "  " + Entry(PickIndex + 4);
    }
}
