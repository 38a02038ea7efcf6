using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// One lesson: the keys it teaches and the stretch of the run (in z) where it is taught.
    /// </summary>
    public sealed class Lesson
    {
        public string id;
        public float fromZ;
        public float toZ;
        /// <summary>
        /// keys and words are parallel: L fills both from the same pairs.
        /// </summary>
        public ControlAction[] keys;
        public string[] words;   // HUD names per key: 'PUSH', 'GRAB', 'HOLD RAIL', 'OLLIE OUT'
        public string sprayed;   // what the line reads: 'PUSH', 'SPIN', 'SWAP'
        /// <summary>
        /// A lesson with need of 0 or less is learned from the start.
        /// </summary>
        public int need = 2;
    }

    /// <summary>
    /// The lessons for a run and how often the rider has done each one. A lesson is learned
    /// once it has been done <see cref="Lesson.need"/> times; skipping marks the whole plan finished.
    /// </summary>
    public sealed class LessonPlan
    {
        public readonly Lesson[] Lessons;

        /// <summary>The default plan: each move on its own stretch of the run, in metres along it.</summary>
        public static Lesson[] Gough() => new[]
        {
            L("push", 0f, 40f, "PUSH", (ControlAction.Push, "PUSH")),
            L("steer", 12f, 60f, "STEER", (ControlAction.Steer, "STEER")),
            L("pop", 26f, 60f, "POP", (ControlAction.Pop, "POP")),
            L("rail", 56f, 92f, "RAIL", (ControlAction.Rail, "HOLD RAIL"), (ControlAction.Pop, "POP ON")),
            L("press", 92f, 146f, "PRESS", (ControlAction.Butter, "PRESS"), (ControlAction.Trick, "NOSE / TAIL")),
            L("spin", 92f, 146f, "SPIN", (ControlAction.Butter, "PRESS"), (ControlAction.Steer, "SPIN")),
            L("swap", 92f, 146f, "SWAP", (ControlAction.Butter, "LET GO, PRESS"), (ControlAction.Trick, "OTHER END")),
            L("ollieout", 92f, 146f, "OLLIE OUT", (ControlAction.Butter, "PRESS"), (ControlAction.Pop, "OLLIE OUT")),
            L("line", 92f, 146f, "LINK 3", (ControlAction.Butter, "LINK 3 MOVES"), (ControlAction.Pop, "NEVER RIDE FLAT")),
            L("grab", 146f, 185f, "GRAB", (ControlAction.Pop, "POP"), (ControlAction.Grab, "GRAB")),
        };

        static Lesson L(string id, float from, float to, string sprayed,
            params (ControlAction key, string word)[] chips)
        {
            var l = new Lesson { id = id, fromZ = from, toZ = to, sprayed = sprayed,
                keys = new ControlAction[chips.Length], words = new string[chips.Length] };
            for (int i = 0; i < chips.Length; i++) { l.keys[i] = chips[i].key; l.words[i] = chips[i].word; }
            return l;
        }

        readonly Dictionary<string, int> counts = new Dictionary<string, int>();

        public event Action<Lesson> LearnedNow;
        public event Action Changed;

        public bool Skipped { get; private set; }
        /// <summary>
        /// An empty plan is finished from the start.
        /// </summary>
        public bool Finished => Skipped || NotLearned == 0;

        public LessonPlan(Lesson[] lessons = null)
        {
            Lessons = lessons ?? Gough();
        }

        public int Count(string id) => counts.TryGetValue(id, out var n) ? n : 0;
        /// <summary>
        /// An id that is not in the plan counts as learned, so Did ignores it.
        /// </summary>
        public bool Learned(string id) => !(Find(id) is Lesson l) || Count(id) >= l.need;

        public Lesson Find(string id)
        {
            foreach (var l in Lessons) if (l.id == id) return l;
            return null;
        }

        /// <summary>The first unlearned lesson whose stretch holds z, if any.</summary>
        public Lesson Current(float z)
        {
            if (Finished) return null;
            foreach (var l in Lessons)
                if (!Learned(l.id) && z >= l.fromZ && z < l.toZ) return l;
            return null;
        }

        /// <summary>The rider did what the lesson asks: counts it, until the lesson is learned.</summary>
        public void Did(string id)
        {
            var l = Find(id);
            if (l == null || Skipped || Learned(id)) return;
            counts[id] = Count(id) + 1;
            // LearnedNow fires once, on the do that reaches need; later calls stop at the Learned
            // check above. Changed follows it.
            if (Learned(id)) LearnedNow?.Invoke(l);
            Changed?.Invoke();
        }

        public void SkipAll()
        {
            if (Skipped) return;
            // Counts are kept; only Restart clears them.
            Skipped = true;
            Changed?.Invoke();
        }

        public void Restart()
        {
            counts.Clear();
            Skipped = false;
            Changed?.Invoke();
        }

        public int NotLearned
        {
            get
            {
                int n = 0;
                foreach (var l in Lessons) if (!Learned(l.id)) n++;
                return n;
            }
        }

        [Serializable]
        public sealed class Saved
        {
            /// <summary>
            /// Written but not read by FromSaved.
            /// </summary>
            public int version = 1;
            public string[] ids = new string[0];
            public int[] counts = new int[0];
            public bool skipped;
        }

        public Saved ToSaved()
        {
            var s = new Saved { skipped = Skipped };
            var ids = new List<string>();
            var ns = new List<int>();
            foreach (var l in Lessons)
                if (Count(l.id) > 0) { ids.Add(l.id); ns.Add(Count(l.id)); }
            s.ids = ids.ToArray();
            s.counts = ns.ToArray();
            return s;
        }

        public void FromSaved(Saved s)
        {
            counts.Clear();
            // A null save clears everything and leaves the plan not skipped. Neither event is
            // raised here.
            Skipped = s != null && s.skipped;
            if (s?.ids == null || s.counts == null) return;
            for (int i = 0; i < s.ids.Length && i < s.counts.Length; i++)
                if (Find(s.ids[i]) != null) counts[s.ids[i]] = Mathf.Max(0, s.counts[i]);
        }
    }
}
