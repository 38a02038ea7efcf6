/*
 * Receives the Rive runtime's log lines and forwards them to the Unity console with a [Rive]
 * prefix. While any Gather scope is open, it keeps them in a buffer instead. Scopes nest through a
 * counter: the outermost Gather clears the buffer, each scope remembers where the buffer stood
 * when it opened, and Text returns what was written since.
 */
using System;
using System.Text;
using UnityEngine;
using Rive;
using NorvaLor.Look;

namespace NorvaLor.RiveUI
{
    // the lines of the Rive runtime; a scope gathers the lines written while it is open
    public sealed class RiveLog : IDebugLogger
    {
        static RiveLog instance;
        int gathering;
        readonly StringBuilder gathered = new StringBuilder();

        public readonly struct Scope : IDisposable
        {
            readonly int start;
            public Scope(int start) => this.start = start;
            public string Text
            {
                get
                {
                    if (instance == null || instance.gathered.Length <= start) return "";
                    string s = instance.gathered.ToString(start, instance.gathered.Length - start);
                    // A scope opened on a non-empty buffer begins with the separator, which is
                    // trimmed here. For example, with "a" already buffered, an inner scope that
                    // logs warning "b" leaves "a | warning: b", and its Text gives "warning: b".
                    return s.StartsWith(" | ", StringComparison.Ordinal) ? s[3..] : s;
                }
            }
            public void Dispose()
            {
                // Disposing only lowers the counter; the gathered text stays until the next
                // outermost Gather clears it.
                if (instance != null && instance.gathering > 0) instance.gathering--;
            }
        }

        public static void Install()
        {
            // Later calls keep the first logger that was installed.
            if (instance != null) return;
            instance = new RiveLog();
            Rive.Utils.DebugLogger.Instance = instance;
        }

        public static Scope Gather()
        {
            Install();
            // Only the outermost scope clears the buffer, so inner scopes share what outer ones
            // have gathered.
            if (instance.gathering++ == 0) instance.gathered.Clear();
            return new Scope(instance.gathered.Length);
        }

        void Note(string level, string message)
        {
            if (gathered.Length > 0) gathered.Append(" | ");
            gathered.Append(level).Append(message);
        }

        /// <summary>
        /// While gathering, lines go only to the buffer and never reach the Unity console.
        /// </summary>
        public void Log(string message) { if (gathering > 0) Note("", message); else Debug.Log($"[Rive]: {message}"); }
        public void LogWarning(string message) { if (gathering > 0) Note("warning: ", message); else Debug.LogWarning($"[Rive]: {message}"); }
        public void LogError(string message) { if (gathering > 0) Note("error: ", message); else Debug.LogError($"[Rive]: {message}"); }
        public void LogException(System.Exception exception) { if (gathering > 0) Note("exception: ", $"{exception.GetType().Name}: {exception.Message}"); else Debug.LogException(exception); }
    }
}
