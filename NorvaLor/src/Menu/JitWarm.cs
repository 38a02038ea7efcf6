/*
 * Forces the runtime to compile the game's methods ahead of use, spread over frames. After the
 * first scene loads, Boot makes a persistent host unless this is batch mode or warming is off.
 * Start gathers methods from two named assemblies, ordered by namespace priority. Update compiles
 * them within a per-frame time budget. Report logs once, clears the queue and disables the
 * component.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

// Each method is compiled the first time it runs, which slows the frame after a
// state change. This compiles them ahead, a little each frame, and never while
// a picture wipe runs.

namespace NorvaLor.Menu
{
    public sealed class JitWarm : MonoBehaviour
    {
        public static bool Enabled = true;

        /// <summary>
        /// The time is checked before each method, so a frame can overrun the budget by the length
        /// of one compile.
        /// </summary>
        public static float BudgetMs = 1f;

        /// <summary>
        /// These are substrings of a namespace, and the earliest match wins. Types that match none
        /// go last.
        /// </summary>
        static readonly string[] First =
        { ".Rig", ".Run", ".Trick", ".Feedback", ".Presentation", ".Station", ".Shop" };

        static bool running;

        /// <summary>
        /// This is also true before Boot has run.
        /// </summary>
        public static bool Done => !running;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Application.isBatchMode || !Enabled) return;
            var host = new GameObject("JitWarm");
            DontDestroyOnLoad(host);
            running = true;
            host.AddComponent<JitWarm>();
        }

        readonly List<MethodBase> todo = new List<MethodBase>();
        int next, prepared, failed;

        void Start()
        {
            var clock = Stopwatch.StartNew();
            // The extra last bucket holds types that match no entry in First.
            var buckets = new List<MethodBase>[First.Length + 1];
            for (int i = 0; i < buckets.Length; i++) buckets[i] = new List<MethodBase>();

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string n = asm.GetName().Name;
                if (n != "NorvaLor" && n != "NorvaLor.RiveUI") continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }

                foreach (var t in types)
                {
                    if (t == null || t.ContainsGenericParameters) continue;
                    int bucket = First.Length;
                    string space = t.Namespace ?? "";
                    for (int f = 0; f < First.Length; f++)
                        if (space.IndexOf(First[f], StringComparison.Ordinal) >= 0)
                        { bucket = f; break; }

                    // DeclaredOnly keeps inherited methods from being queued again under each
                    // derived type.
                    const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                    foreach (var m in t.GetMethods(any))
                    {
                        if (m.IsAbstract || m.ContainsGenericParameters) continue;
                        // Internal-call methods have no managed body to compile.
                        if ((m.MethodImplementationFlags & MethodImplAttributes.InternalCall) != 0) continue;
                        buckets[bucket].Add(m);
                    }
                    foreach (var c in t.GetConstructors(any))
                        if (!c.IsStatic) buckets[bucket].Add(c);
                }
            }
            foreach (var b in buckets) todo.AddRange(b);
            Debug.Log("[JitWarm] " + todo.Count + " methods to compile ahead, listed in " +
                clock.Elapsed.TotalMilliseconds.ToString("0.0") + " ms; " +
                BudgetMs + " ms a frame");
        }

        void Update()
        {
            // Turning Enabled off midway goes straight to Report.
            if (!Enabled || next >= todo.Count) { Report(); return; }
            // The first ten frames are skipped, and so is any frame while a picture wipe runs.
            if (Time.frameCount < 10 || PictureWipe.Running) return;

            var clock = Stopwatch.StartNew();
            while (next < todo.Count && clock.Elapsed.TotalMilliseconds < BudgetMs)
            {
                // Asking for the function pointer makes the runtime compile the method. A method
                // that throws is counted as refused, and the queue moves on either way.
                try { todo[next].MethodHandle.GetFunctionPointer(); prepared++; }
                catch (Exception) { failed++; }
                next++;
            }
            spentMs += clock.Elapsed.TotalMilliseconds;
        }

        double spentMs;
        bool reported;

        void Report()
        {
            // After finishing, Update keeps calling Report until enabled turns false, so this flag
            // keeps the log to a single line.
            if (reported) return;
            reported = true;
            running = false;
            Debug.Log("[JitWarm] done at frame " + Time.frameCount + " (" +
                Time.realtimeSinceStartup.ToString("0.0") + " s): " + prepared +
                " compiled, " + failed + " refused, " + spentMs.ToString("0") + " ms in all");
            todo.Clear();
            enabled = false;
        }
    }
}
