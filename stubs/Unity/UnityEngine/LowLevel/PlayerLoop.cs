// Stand-in for UnityEngine.LowLevel.PlayerLoop: the player loop's phases (Initialization, EarlyUpdate, FixedUpdate, PreUpdate, Update, PreLateUpdate, PostLateUpdate), each with the stand-in's own work as one subsystem; systems set into it run in their place around that work.
using System;

namespace UnityEngine.LowLevel
{
    public static class PlayerLoop
    {
        public sealed class Initialization { public sealed class Work { } }
        public sealed class EarlyUpdate { public sealed class Work { } }
        public sealed class FixedUpdate { public sealed class Work { } }
        public sealed class PreUpdate { public sealed class Work { } }
        public sealed class Update { public sealed class Work { } }
        public sealed class PreLateUpdate { public sealed class Work { } }
        public sealed class PostLateUpdate { public sealed class Work { } }

        static readonly Type[] phases = { typeof(Initialization), typeof(EarlyUpdate), typeof(FixedUpdate), typeof(PreUpdate), typeof(Update), typeof(PreLateUpdate), typeof(PostLateUpdate) };
        static PlayerLoopSystem s_Current = Default();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_Current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_Current = loop;

        static PlayerLoopSystem Default()
        {
            var list = new PlayerLoopSystem[phases.Length];
            for (int i = 0; i < phases.Length; i++)
                list[i] = new PlayerLoopSystem { type = phases[i], subSystemList = new[] { new PlayerLoopSystem { type = phases[i].GetNestedType("Work") } } };
            return new PlayerLoopSystem { subSystemList = list };
        }

        // Runs one phase: the systems set before the stand-in's work, the work, then the ones after it.
        internal static void Phase(int index, Action work)
        {
            PlayerLoopSystem[] list = s_Current.subSystemList;
            PlayerLoopSystem[] subs = null;
            if (list != null) foreach (PlayerLoopSystem p in list) if (p.type == phases[index]) subs = p.subSystemList;
            if (subs == null) { work(); return; }
            bool done = false;
            foreach (PlayerLoopSystem s in subs)
            {
                if (!done && s.type == phases[index].GetNestedType("Work")) { work(); done = true; continue; }
                Run(s);
            }
            if (!done) work();
        }

        static void Run(PlayerLoopSystem s)
        {
            if (s.updateDelegate != null)
            {
                try { s.updateDelegate(); } catch (Exception e) { Debug.LogException(e); }
            }
            if (s.subSystemList != null) foreach (PlayerLoopSystem c in s.subSystemList) Run(c);
        }
    }
}
