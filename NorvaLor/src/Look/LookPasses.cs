// LookPasses.cs - the registry the look passes register in: which are on, switching them (-lookPass, the player's looks,
// the Looks panel, the menu), and the context each pass sees.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Look;

/// <summary>Every registered look pass by key; Set switches exactly the given ones on and the rest off.</summary>
public static class LookPasses
{
    static readonly List<LookPass> passes = new();
    static readonly List<string> active = new();
    static LookPassContext context;

    /// <summary>The keys of the passes that are on, in registration order.</summary>
    public static IReadOnlyList<string> Active => active;

    /// <summary>Registered keys, in registration order.</summary>
    public static IEnumerable<string> Known { get { foreach (var p in passes) yield return p.Key; } }

    /// <summary>A pass joins once per key; a later one of the same key is ignored.</summary>
    public static void Register(LookPass pass)
    {
        if (pass == null || passes.Exists(p => p.Key == pass.Key)) return;
        passes.Add(pass);
    }

    /// <summary>Switches the named passes on and every other one off; a name no pass carries is logged and skipped.</summary>
    public static void Set(IEnumerable<string> keys)
    {
        var want = new HashSet<string>(keys ?? Array.Empty<string>(), StringComparer.Ordinal);
        var c = Context();
        foreach (var k in want)
            if (!passes.Exists(p => p.Key == k)) Debug.LogWarning("[LookPass] no pass named " + k);
        foreach (var p in passes)
        {
            bool on = want.Contains(p.Key);
            if (on == active.Contains(p.Key)) continue;
            try { p.Set(on, c); }
            catch (Exception e) { Debug.LogError("[LookPass] " + p.Key + (on ? " on" : " off") + " failed: " + e.Message); continue; }
            if (on) active.Add(p.Key); else active.Remove(p.Key);
        }
        active.Sort((a, b) => passes.FindIndex(p => p.Key == a).CompareTo(passes.FindIndex(p => p.Key == b)));
        Debug.Log("[LookPass] on: " + (active.Count == 0 ? "none" : string.Join(",", active)));
    }

    /// <summary>Once a frame (LookPassDriver): every pass that is on.</summary>
    public static void Tick()
    {
        if (active.Count == 0) return;
        var c = Context();
        foreach (var p in passes)
            if (active.Contains(p.Key)) p.Tick(c);
    }

    /// <summary>What the passes see, refreshed each time: the street look and its profile, the main camera and its rig, the rider.</summary>
    static LookPassContext Context()
    {
        context ??= new LookPassContext { Numbers = new LookPassNumbers() };
        var look = UnityEngine.Object.FindAnyObjectByType<StreetLook>();
        context.Look = look;
        context.Profile = look != null ? look.Profile : null;
        context.Camera = Camera.main;
        context.CameraData = context.Camera != null ? context.Camera.GetComponent<UniversalAdditionalCameraData>() : null;
        context.Rig = UnityEngine.Object.FindAnyObjectByType<CameraRig>();
        context.Rider = RunManager.Instance != null && RunManager.Instance.rider != null ? RunManager.Instance.rider : UnityEngine.Object.FindAnyObjectByType<RiderController>();
        return context;
    }

    /// <summary>The start: the player's looks (LookDefaults) and -lookPass NAME,NAME[,name.number=value] are switched on in the first frame, after every pass has registered.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        string[] args = Environment.GetCommandLineArgs();
        var start = LookDefaults.Boot(args, out var keys);
        var go = new GameObject("Look passes");
        var driver = go.AddComponent<LookPassDriver>();
        if (start == LookStart.CommandLine)
        {
            int i = Array.IndexOf(args, "-lookPass");
            string value = i + 1 < args.Length ? args[i + 1] : "";
            driver.keys = new List<string>();
            foreach (var item in value.Split(','))
                if (item.Trim().Length > 0 && item.IndexOf('=') < 0 && !item.StartsWith("-")) driver.keys.Add(item.Trim());
            Context().Numbers.PutPairs(value.StartsWith("-") ? null : string.Join(",", Array.FindAll(value.Split(','), s => s.IndexOf('=') > 0)));
        }
        go.AddComponent<LookDefaultsStarter>().keys = keys;
    }
}
