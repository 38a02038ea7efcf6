using System.Collections.Generic;
using NorvaLor.Career;

namespace NorvaLor.Menu
{
    /// Keeps the last value put on each datum by name, for reading back.
    /// A flag set false reads the same as one nobody wrote.
    public sealed class CareerValues : ICareerSink
    {
        /// <summary>
        /// Each kind has its own table, so one name can hold a text, a number and a flag
        /// independently.
        /// </summary>
        readonly Dictionary<string, string> text = new Dictionary<string, string>();
        readonly Dictionary<string, float> number = new Dictionary<string, float>();
        readonly Dictionary<string, bool> flag = new Dictionary<string, bool>();

        /// <summary>
        /// The last write wins; a null text is stored as "", so T never returns null.
        /// </summary>
        public void Text(string name, string value) => text[name] = value ?? "";
        public void Number(string name, float value) => number[name] = value;
        public void Flag(string name, bool value) => flag[name] = value;

        /// What Text put on a datum, "" when nothing said it.
        public string T(string name) => text.TryGetValue(name, out string v) ? v : "";
        /// What Number put on a datum, 0 when nothing said it.
        public float N(string name) => number.TryGetValue(name, out float v) ? v : 0f;
        /// What Flag put on a datum, false when nothing said it.
        public bool F(string name) => flag.TryGetValue(name, out bool v) && v;

        public void Clear()
        {
            // All three kinds are emptied together, so every datum reads as never written.
            text.Clear();
            number.Clear();
            flag.Clear();
        }
    }
}
