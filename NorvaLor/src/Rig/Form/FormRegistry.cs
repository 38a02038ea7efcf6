using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// Holds every registered <see cref="FormExtension"/>, works out which are switched on by the
    /// tuning's toggle table (or a command-line filter), and runs the active ones at each stage.
    /// </summary>
    public sealed class FormRegistry
    {
        readonly List<FormExtension> all = new List<FormExtension>();
        /// <summary>
        /// Static, so one reflection pass serves every registry, and it is never redone.
        /// </summary>
        private static System.Type[] discovered;
        readonly List<FormExtension> active = new List<FormExtension>();
        FormStage activeStages;
        RigTuning tuningSeen;
        int tuningCount = -1;

        public IReadOnlyList<FormExtension> All { get { return all; } }
        public IReadOnlyList<FormExtension> Active { get { return active; } }
        public bool AnyActive { get { return active.Count > 0; } }

        public bool Runs(FormStage s) { return (activeStages & s) != 0; }

        /// <summary>
        /// Every <see cref="FormExtension"/> in this assembly that has a public parameterless
        /// constructor and is not abstract, sorted by full name. Found once by reflection.
        /// </summary>
        public static System.Type[] DiscoveredTypes()
        {
            if (discovered != null) { return discovered; }
            List<System.Type> types = new List<System.Type>();
            System.Type[] asm;
            try { asm = typeof(FormExtension).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { asm = e.Types; }
            if (asm != null)
            {
                for (int i = 0; i < asm.Length; i++)
                {
                    System.Type t = asm[i];
                    if (t == null || t.IsAbstract || !typeof(FormExtension).IsAssignableFrom(t)) { continue; }
                    // Activator.CreateInstance below needs a public parameterless constructor;
                    // EmptyTypes finds only public ones.
                    if (t.GetConstructor(System.Type.EmptyTypes) == null) { continue; }
                    types.Add(t);
                }
            }
            // Sorted so discovery order is the same on every run.
            types.Sort(delegate(System.Type a, System.Type b) { return string.CompareOrdinal(a.FullName, b.FullName); });
            discovered = types.ToArray();
            return discovered;
        }

        /// <summary>Registers, if not already here, one instance of every discovered extension. An
        /// extension runs only where its id is switched on in the tuning's toggle table.</summary>
        public void RegisterDiscovered()
        {
            System.Type[] types = DiscoveredTypes();
            for (int i = 0; i < types.Length; i++)
            {
                bool have = false;
                // Compared by type, so calling this again adds nothing twice.
                for (int k = 0; k < all.Count; k++) { if (all[k].GetType() == types[i]) { have = true; break; } }
                if (have) { continue; }
                // A constructor that throws is logged and skipped; the remaining types are still
                // created.
                try { Register((FormExtension)System.Activator.CreateInstance(types[i])); }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogWarning("[Rig] form extension " + types[i].Name + " could not be created: " + e.Message);
                }
            }
        }

        public void Register(FormExtension e)
        {
            // An extension with a null or empty id is dropped without a message.
            if (e == null || string.IsNullOrEmpty(e.Id)) { return; }
            for (int i = 0; i < all.Count; i++)
            {
                // A newcomer with an existing id replaces the old one, so ids stay unique in all.
                if (string.Equals(all[i].Id, e.Id, System.StringComparison.Ordinal))
                { all.RemoveAt(i); break; }
            }
            all.Add(e);
            // Orders -1 "z", 0 "b" and 0 "a" sort to z, a, b, which is the run order.
            all.Sort(delegate(FormExtension a, FormExtension b)
            {
                if (a.Order == b.Order) { return string.CompareOrdinal(a.Id, b.Id); }
                return a.Order.CompareTo(b.Order);
            });
            // Active is not rebuilt here; the next Refresh rebuilds it, so until then a replaced
            // or removed extension still runs.
            tuningSeen = null;
        }

        /// <summary>Drops one by id.</summary>
        public bool Unregister(string id)
        {
            for (int i = 0; i < all.Count; i++)
            {
                if (string.Equals(all[i].Id, id, System.StringComparison.Ordinal))
                {
                    all.RemoveAt(i);
                    tuningSeen = null;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The extension with that id, or <c>null</c>.</summary>
        public FormExtension Find(string id)
        {
            for (int i = 0; i < all.Count; i++)
            {
                if (string.Equals(all[i].Id, id, System.StringComparison.Ordinal)) { return all[i]; }
            }
            return null;
        }

        // Command-line filter: when `only` is set it replaces the tuning's toggles; `off` always wins.
        string[] only, off;

        public void SetFilter(string[] onlyIds, string[] offIds)
        {
            only = onlyIds;
            off = offIds;
            tuningSeen = null;
        }

        /// <summary>Reads the tuning's toggle table and re-derives <see cref="Active"/>. It is a no-op
        /// until the tuning or its list length differs from the last seen pair;
        /// <see cref="MarkDirty"/> opens the cache.</summary>
        public void Refresh(RigTuning t)
        {
            // A null tuning or toggle list counts as zero rows.
            int count = (t != null && t.formExtensions != null) ? t.formExtensions.Count : 0;
            // The cache key is the tuning reference and row count only, so flipping a row's
            // enabled flag or editing its id goes unseen until MarkDirty.
            if (ReferenceEquals(t, tuningSeen) && count == tuningCount) { return; }
            tuningSeen = t; tuningCount = count;
            active.Clear(); activeStages = FormStage.None;
            for (int i = 0; i < all.Count; i++)
            {
                FormExtension e = all[i];
                if (!IsEnabled(t, e)) { continue; }
                active.Add(e);
                activeStages |= e.Stages;
            }
        }

        /// <summary>Whether the command-line filter or the tuning's toggles turn this extension on.
        /// The filter, when present at all, is the whole answer.</summary>
        public bool IsEnabled(RigTuning t, FormExtension e)
        {
            // off wins over both only and the tuning; "all" in off switches everything off, and
            // "all" in only switches everything on.
            return (only != null ? Lists(only, e.Id) : EnabledInTuning(t, e.Id)) && !Lists(off, e.Id);
        }

        /// <summary>Reads the tuning's toggles directly, without touching the registry's
        /// <see cref="Active"/> cache.</summary>
        public static bool EnabledInTuning(RigTuning t, string id)
        {
            if (t == null || t.formExtensions == null) { return false; }
            foreach (FormToggle f in t.formExtensions)
            {
                // Ignores case, unlike the ordinal id matching used by Register and Find.
                if (f != null && string.Equals(f.id, id, System.StringComparison.OrdinalIgnoreCase)) { return f.enabled; }
            }
            return false;
        }

        static bool Lists(string[] ids, string id)
        {
            if (ids == null) { return false; }
            for (int i = 0; i < ids.Length; i++)
            {
                if (string.Equals(ids[i], id, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ids[i], "all", System.StringComparison.OrdinalIgnoreCase))
                { return true; }
            }
            return false;
        }

        /// <summary>Forces the <see cref="Refresh"/> cache open for the next call.</summary>
        public void MarkDirty() { tuningSeen = null; }

        /// <summary>Binds every registered extension; a failure is logged and the rest still bind.</summary>
        public void BindAll(FormContext ctx)
        {
            for (int i = 0; i < all.Count; i++)
            {
                // Disabled extensions are bound too, so switching one on later needs no new Bind.
                try { all[i].Bind(ctx); }
                catch (System.Exception e) { Debug.LogError("[Rig] form extension " + all[i].Id + " bind failed: " + e.Message); }
            }
        }

        /// <summary>Resets every <b>active</b> extension; the disabled ones are untouched.</summary>
        public void ResetActive(FormContext ctx)
        {
            // Exceptions are not caught, so one that throws stops the remaining resets.
            for (int i = 0; i < active.Count; i++) { active[i].Reset(ctx); }
        }

        /// <summary>Runs every active extension whose <see cref="FormExtension.Stages"/> match.</summary>
        public void Run(FormStage stage, FormContext ctx)
        {
            FormStage mask = activeStages;
            // Leaves at once when no active extension takes this stage.
            if ((mask & stage) == 0) { return; }
            for (int i = 0; i < active.Count; i++)
            {
                // Runs in Order-then-id order, because active keeps the order of all.
                if ((active[i].Stages & stage) != 0) { active[i].Run(stage, ctx); }
            }
        }

        /// <summary>Plain text listing every registered extension and whether it is on.</summary>
        public string Describe(RigTuning t)
        {
            if (all.Count == 0) { return "none registered"; }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < all.Count; i++)
            {
                if (i > 0) { sb.Append(", "); }
                // Uses IsEnabled directly, so the listing follows the tuning as it is now even
                // while Active is cached.
                sb.Append(all[i].Id).Append(IsEnabled(t, all[i]) ? " on" : " off");
            }
            return sb.ToString();
        }
    }
}
