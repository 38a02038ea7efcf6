/*
 * Install runs once and rebuilds the current player loop with marker systems. Each marker appends
 * its label and the stopwatch time to one shared list. The marker after the last phase then calls
 * Report, which reads the list and clears it, so each frame's list starts empty. Report watches
 * PictureWipe.Count, and only a change after the first count it sees arms the four logged frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.LowLevel;
using Debug = UnityEngine.Debug;

namespace NorvaLor.Menu
{
    // Splits the frame's time by player-loop system: a marker before every
    // subsystem of every phase (one for a phase without subsystems) and one at
    // the end of the last phase. PlayerLoopSystem is a struct, so each phase is
    // copied, given its new list and put back. For the four frames after each
    // picture wipe, logs every gap of 0.5 ms or more.
    public static class FrameSplit
    {
        /// <summary>
        /// Guards against a second Install adding a second set of markers.
        /// </summary>
        static bool installed;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly List<(string, double)> marks = new List<(string, double)>(512);
        /// <summary>
        /// -1 means no count seen yet, so the first count Report reads only sets the baseline and
        /// does not arm logging.
        /// </summary>
        static int lastWipe = -1;
        static int logLeft;

        public static void Install()
        {
            if (installed) return;
            installed = true;
            var root = PlayerLoop.GetCurrentPlayerLoop();
            int n = root.subSystemList.Length;
            var phases = new PlayerLoopSystem[n];
            for (int p = 0; p < n; p++)
            {
                var phase = root.subSystemList[p];
                string pname = phase.type != null ? phase.type.Name : "phase" + p;
                // A null list is treated as empty, so that phase still gets its single marker.
                var subs = phase.subSystemList ?? Array.Empty<PlayerLoopSystem>();
                var list = new List<PlayerLoopSystem>();
                for (int i = 0; i < subs.Length; i++)
                {
                    // Declared inside the loop, so each delegate captures its own label.
                    string label = pname + "."
                        + (subs[i].type != null ? subs[i].type.Name : "sub" + i);
                    list.Add(new PlayerLoopSystem
                    {
                        type = typeof(FrameSplit),
                        updateDelegate = () => Mark(label),
                    });
                    list.Add(subs[i]);
                }
                if (subs.Length == 0)
                {
                    string label = pname;
                    list.Add(new PlayerLoopSystem
                    {
                        type = typeof(FrameSplit),
                        updateDelegate = () => Mark(label),
                    });
                }
                // The end marker sits after every other system, so the last subsystem's gap is
                // measured before Report reads the list.
                if (p == n - 1)
                {
                    list.Add(new PlayerLoopSystem
                    {
                        type = typeof(FrameSplit),
                        updateDelegate = () => { Mark("end"); Report(); },
                    });
                }
                phase.subSystemList = list.ToArray();
                phases[p] = phase;
            }
            // The root is a copy too, so it is given the new phases and set back.
            root.subSystemList = phases;
            PlayerLoop.SetPlayerLoop(root);
        }

        static void Mark(string label) =>
            marks.Add((label, clock.Elapsed.TotalMilliseconds));

        static void Report()
        {
            if (PictureWipe.Count != lastWipe)
            {
                // For example, with the count going from 2 to 3, lastWipe is 2, so the next four
                // frames log.
                if (lastWipe >= 0) logLeft = 4;
                lastWipe = PictureWipe.Count;
            }
            if (logLeft > 0)
            {
                logLeft--;
                var sb = new StringBuilder("[FrameSplit] frame ").Append(UnityEngine.Time.frameCount)
                    .Append(", over 0.5 ms:");
                // Each gap is credited to the earlier mark. Marks A at 10.0 ms and B at 10.7 ms
                // log "A 0.7". The last mark has no successor and logs nothing.
                for (int i = 0; i + 1 < marks.Count; i++)
                {
                    double d = marks[i + 1].Item2 - marks[i].Item2;
                    if (d >= 0.5)
                        sb.Append(' ').Append(marks[i].Item1).Append(' ')
                          .Append(d.ToString("0.0", CultureInfo.InvariantCulture));
                }
                Debug.Log(sb.ToString());
            }
            // Cleared every frame, logged or not, so the list never spans frames.
            marks.Clear();
        }
    }
}
