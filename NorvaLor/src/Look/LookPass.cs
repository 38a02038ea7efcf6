// LookPass.cs - the registry of opt-in look layers, and the one lifetime rule every layer obeys: anything it switches or
// overrides goes through its LookPassUndo handle, and setting it off restores the recorded originals. Tick runs once per
// frame while the pass is on, for passes that track the rider (the cam pullback).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Look;

/// <summary>One switchable layer over the street look: its own colours, features, intensities and undo handle.</summary>
public abstract class LookPass
{
    /// <summary>The switch name the harness passes, e.g. "softsnow".</summary>
    public abstract string Key { get; }

    /// <summary>Turn the layer on or off. Every change goes through <see cref="Undo"/> so off exactly restores.</summary>
    public abstract void Set(bool on, LookPassContext context);

    /// <summary>Once per frame while on; for layers that chase the rider. Default none.</summary>
    public virtual void Tick(LookPassContext context) { }

    /// <summary>The layer's undo handle; do not construct another one on the same state.</summary>
    protected readonly LookPassUndo Undo = new();
}

/// <summary>What a pass can see: the built look profile, the camera and its rig, the renderer and its features, and the rider.</summary>
public sealed class LookPassContext
{
    public VolumeProfile? Profile { get; internal set; }
    public StreetLook? Look { get; internal set; }
    public Camera? Camera { get; internal set; }
    public UniversalAdditionalCameraData? CameraData { get; internal set; }
    public ScriptableRendererData? RendererData { get; internal set; }
    public IReadOnlyList<ScriptableRendererFeature> Features { get; internal set; } = Array.Empty<ScriptableRendererFeature>();
    public CameraRig? Rig { get; internal set; }
    public RiderController? Rider { get; internal set; }
    /// <summary>The rider's speed as <c>LookFocus.SpeedOf</c> maps it, the number every speed-following layer reads.</summary>
    public float Speed => LookFocus.SpeedOf(Rider != null ? Rider.Speed : 0f);
    /// <summary>The caller's named numbers; layers read intensities through <see cref="Number"/>.</summary>
    public LookPassNumbers? Numbers { get; internal set; }

    /// <summary>
    /// With no numbers the fallback is used and nothing is recorded as read.
    /// </summary>
    public float Number(string key, float fallback) => Numbers == null ? fallback : Numbers.Get(key, fallback);

    /// <summary>The first attached feature of the given type; features are listed, not searched for by name.</summary>
    public T? Feature<T>() where T : ScriptableRendererFeature
    {
        // Features are checked in list order, and the first that is a T, subclasses included,
        // wins.
        foreach (var f in Features)
            if (f is T typed) return typed;
        return default;
    }
}

/// <summary>Named look numbers by dotted path ("mud.gritClear"); takes "a=1,b=2" or a flat json object of numbers and bools.
/// Every layer reads through Get, which records what was offered and what the default was; reading <see cref="ReadLine"/> after a
/// hold lists them, and <see cref="Unread"/> is the caller's typo check after defaults have been painted.</summary>
public sealed class LookPassNumbers
{
    public IReadOnlyDictionary<string, float> Given => given;
    public int ReadCount => read.Count;

    public void Put(string key, float value)
    {
        // Keys are trimmed and lower-cased, so "A.b " and "a.b" are one key, and the last Put
        // wins.
        given[key.Trim().ToLowerInvariant()] = value;
    }

    public float Get(string key, float fallback)
    {
        string k = key.Trim().ToLowerInvariant();
        bool fromCaller = given.TryGetValue(k, out float v);
        float used = fromCaller ? v : fallback;
        // A second read of the same key replaces the entry, e.g. "softsnow.size" -> "0.7
        // (default)".
        read[k] = used.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + (fromCaller ? "" : " (default)");
        return used;
    }

    /// <summary>What the layers read this time, key=value (default in brackets); evidence that 0.4 reached the code, not just the file.</summary>
    public string ReadLine() => read.Count == 0 ? "none"
        : string.Join(", ", System.Linq.Enumerable.Select(read, kv => kv.Key + "=" + kv.Value));

    /// <summary>Keys the caller gave that no layer asked for; the caller has just painted defaults, so anything left is unknown to the switches.</summary>
    public List<string> Unread() => System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
        System.Linq.Enumerable.Where(given.Keys, k => !read.ContainsKey(k)), k => k, StringComparer.Ordinal));

    /// <summary>Puts each "key=value" pair; returns the ones it could not read as sent.</summary>
    public List<string> PutPairs(string? text)
    {
        var bad = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return bad;
        // Pairs are split on commas with no escaping, and blank items are skipped. "a=1,b=x" puts
        // a and returns "b=x".
        foreach (var item in text!.Split(','))
        {
            var pair = item.Trim();
            if (pair.Length == 0) continue;
            int eq = pair.IndexOf('=');
            // eq <= 0 rejects both a missing '=' and an empty key such as "=3".
            if (eq <= 0 || !float.TryParse(pair[(eq + 1)..].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float number))
            {
                bad.Add(pair);
                continue;
            }
            Put(pair[..eq], number);
        }
        return bad;
    }

    /// <summary>Puts every "key":number pair in a flat json object; returns the malformed entries.</summary>
    public List<string> PutJson(string? json)
    {
        var bad = new List<string>();
        if (string.IsNullOrWhiteSpace(json)) return bad;
        string s = json!.Trim();
        // Only one outer brace is stripped and entries split on commas, so only a flat object of
        // scalars reads as meant.
        if (s.StartsWith("{", StringComparison.Ordinal)) s = s[1..];
        if (s.EndsWith("}", StringComparison.Ordinal)) s = s[..^1];
        foreach (var part in s.Split(','))
        {
            var item = part.Trim();
            if (item.Length == 0) continue;
            int colon = item.IndexOf(':');
            if (colon <= 0) { bad.Add(item); continue; }
            // Quotes are trimmed from the key and value, so "x":"2" reads as 2.
            string key = item[..colon].Trim().Trim('"');
            string val = item[(colon + 1)..].Trim().Trim('"');
            // Only the exact lowercase true or false count as bools, read as 1 or 0.
            if (val == "true") { if (key.Length > 0) Put(key, 1f); else bad.Add(item); continue; }
            if (val == "false") { if (key.Length > 0) Put(key, 0f); else bad.Add(item); continue; }
            if (!float.TryParse(val, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float number)
                || key.Length == 0)
            {
                bad.Add(item);
                continue;
            }
            Put(key, number);
        }
        return bad;
    }

    /// <summary>
    /// Keys arrive already lower-cased, so ordinal comparison is enough.
    /// </summary>
    readonly Dictionary<string, float> given = new(StringComparer.Ordinal);
    /// <summary>
    /// Sorted so ReadLine lists keys in a stable order.
    /// </summary>
    readonly SortedDictionary<string, string> read = new(StringComparer.Ordinal);
}

/// <summary>Records how to put back what a pass changed and restores it, newest change first. For feature and material
/// switches, raycount overrides, budgets and shader globals: set them through the handle and setting off restores exactly.</summary>
public sealed class LookPassUndo
{
    public int Count => back.Count;

    /// <summary>Set a value through the handy accessors, remembering the one from before (or for the first time).</summary>
    public void Set<T>(object id, Func<T> get, Action<T> set, T value)
    {
        // Ids use default equality, so string ids match by value. Only the first Set per id
        // records the original, and later Sets just change the value.
        if (seen.Add(id))
        {
            T before = get();
            back.Add(() => set(before));
        }
        set(value);
    }

    /// <summary>A profile override: the recorded original is the state and value that were there, so setting off puts them back.</summary>
    public void Override<T>(VolumeParameter<T>? p, T value)
    {
        if (p == null) return;
        // Keyed by the parameter object: repeat overrides keep the very first value and override
        // state.
        if (seen.Add(p))
        {
            bool state = p.overrideState;
            T before = p.value;
            back.Add(() => { p.value = before; p.overrideState = state; });
        }
        p.Override(value);
    }

    /// <summary>A volume component on the profile, found or added; setting off remembers whether the profile had it and its active flag, or removes the added one.</summary>
    public T? Component<T>(VolumeProfile? profile) where T : VolumeComponent
    {
        if (profile == null) return null;
        // For a component already present only its active flag is recorded.
        if (profile.TryGet(out T found))
        {
            if (seen.Add(found))
            {
                bool active = found!.active;
                back.Add(() => found.active = active);
            }
            return found!;
        }
        // A component added here is removed on restore. Marking it seen keeps a later call from
        // recording it as pre-existing.
        var added = profile.Add<T>();
        seen.Add(added);
        back.Add(() => profile.Remove<T>());
        return added!;
    }

    /// <summary>A renderer feature's active flag, restored when the pass goes off.</summary>
    public void Feature(ScriptableRendererFeature? f, bool active)
    {
        if (f == null) return;
        if (seen.Add(f))
        {
            bool before = f.isActive;
            back.Add(() => f.SetActive(before));
        }
        f.SetActive(active);
    }

    /// <summary>Undo everything recorded, newest first, and forget it; the handle can be reused afterwards.</summary>
    public void Restore()
    {
        // Newest first, so later changes unwind before earlier ones: an override on an added
        // component is reset before that component is removed.
        for (int i = back.Count - 1; i >= 0; i--) back[i]();
        back.Clear();
        // Clearing seen lets the next turn-on record fresh originals.
        seen.Clear();
    }

    readonly List<Action> back = new();
    readonly HashSet<object> seen = new();
}
