/*
 * Sets the macOS player's window title by calling Cocoa through the Objective-C runtime in
 * libobjc, with no native plugin. Install runs after the first scene loads. On a macOS player
 * outside batch mode, it creates a persistent object whose Update calls Apply at most once per
 * second of unscaled time. Apply walks NSApplication's windows and sends setTitle: only where the
 * current title differs, returning how many it changed. The first time that count is positive, one
 * log line is written. If any interop call throws, the component disables itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace NorvaLor
{
    /// The macOS build's window title. The title is set, then re-asserted
    /// once a second in case it is reset, and logged once when it first takes.
    public sealed class WindowTitle : MonoBehaviour
    {
        public const string Title = "what even matters?";
        const float Every = 1f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (Application.isBatchMode || Application.platform != RuntimePlatform.OSXPlayer) return;
            var g = new GameObject("WindowTitle");
            DontDestroyOnLoad(g);
            g.AddComponent<WindowTitle>();
        }

        float next;
        bool said;

        void Update()
        {
            // next starts at zero, so the first Update applies the title at once.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + Every;
            try
            {
                int n = Apply(Title);
                // Later calls usually return 0 because the titles already match, so said keeps the
                // log to the first success.
                if (!said && n > 0)
                {
                    said = true;
                    Debug.Log("[WindowTitle] the window's title is " + Title + " (" + n + " window(s))");
                }
            }
            catch (Exception e)
            {
                // The objc interop failed somehow (a future macOS dropping a
                // symbol): stop rather than spam, and leave the product name as Unity has it.
                Debug.LogWarning("[WindowTitle] the title could not be set ("
                    + e.GetType().Name + ": " + e.Message + "); left as Unity has it");
                // With the component disabled, Update stops and the title is never tried again.
                enabled = false;
            }
        }

        // ---- Cocoa, through libobjc: no plugins ----

        const string ObjC = "/usr/lib/libobjc.A.dylib";

        [DllImport(ObjC, EntryPoint = "objc_getClass")]
        static extern IntPtr objc_getClass(string name);

        [DllImport(ObjC, EntryPoint = "sel_registerName")]
        static extern IntPtr sel_registerName(string name);

        /// <summary>
        /// objc_msgSend is declared once per call shape: its argument and return types depend on
        /// the selector. NSUInteger values such as count and index are passed as ulong.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern IntPtr Send(IntPtr self, IntPtr sel);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern IntPtr SendPtr(IntPtr self, IntPtr sel, IntPtr arg);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern IntPtr SendIndex(IntPtr self, IntPtr sel, ulong index);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern ulong SendCount(IntPtr self, IntPtr sel);

        /// Give every window the title; returns how many were changed.
        public static int Apply(string title)
        {
            IntPtr app = Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            if (app == IntPtr.Zero) return 0;
            IntPtr wins = Send(app, sel_registerName("windows"));
            if (wins == IntPtr.Zero) return 0;
            ulong n = SendCount(wins, sel_registerName("count"));
            int changed = 0;
            IntPtr at = sel_registerName("objectAtIndex:");
            IntPtr t = sel_registerName("title");
            IntPtr set = sel_registerName("setTitle:");
            IntPtr u8 = sel_registerName("UTF8String");
            for (ulong i = 0; i < n; i++)
            {
                IntPtr w = SendIndex(wins, at, i);
                if (w == IntPtr.Zero) continue;
                IntPtr cur = Send(w, t);
                // A window with no title gives null here, which never equals a non-null title, so
                // that window is always set.
                string old = cur != IntPtr.Zero ? Utf8(Send(cur, u8)) : null;
                if (old != title)
                {
                    SendPtr(w, set, NsString(title));
                    changed++;
                }
            }
            return changed;
        }

        public static IntPtr NsString(string s)
        {
            // stringWithUTF8String: reads a C string, so a NUL terminator is appended. The
            // unmanaged buffer is freed in finally once the call has returned.
            byte[] utf8 = Encoding.UTF8.GetBytes(s + "\0");
            IntPtr p = Marshal.AllocHGlobal(utf8.Length);
            try
            {
                Marshal.Copy(utf8, 0, p, utf8.Length);
                return SendPtr(objc_getClass("NSString"),
                    sel_registerName("stringWithUTF8String:"), p);
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// NSString -> managed string, for the round-trip check.
        public static string RoundTrip(string s) =>
            Utf8(Send(NsString(s), sel_registerName("UTF8String")));

        public static string Utf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            // Counts bytes up to the NUL terminator to find the length; a null pointer gives null.
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            byte[] utf8 = new byte[len];
            Marshal.Copy(p, utf8, 0, len);
            return Encoding.UTF8.GetString(utf8);
        }
    }
}
