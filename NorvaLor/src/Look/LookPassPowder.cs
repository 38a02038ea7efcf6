using System.Reflection;
using NorvaLor.Feedback.Powder;
using UnityEngine;

namespace NorvaLor.Look
{
    /// <summary>
    /// The powder cloud, over the first path (unity.md 54; the noclip bank's cloud ADAPTED to
    /// the handoff, unity.md 54.10): the player menu's draws, glints, snow kinds and splat, all
    /// applied for the run, the old billboard cloud OFF (DrawSprites false — the hybrid's
    /// volume and flare are the 56/60 passes' beside it). The volume speed laws, the flare's
    /// river depth, the snow stages across the settled fields, the colour-pose window and the
    /// player rise with the always-on 56.8 pass, unconditionally, pass off or not (19.1
    /// conditionality, 56.16/56.17; the look pass handoff 10.12).
    /// </summary>
    public sealed class LookPassPowder : LookPass
    {
        public override string Key { get { return "powder"; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() { LookPasses.Register(new LookPassPowder()); }

        private GameObject root;

        public override void Set(bool on, LookPassContext c)
        {
            // Each ON rebuilds the cloud from the current numbers, and the old one goes first.
            if (root != null) { Object.Destroy(root); root = null; }
            // OFF only destroys the root. Cloud, volume, flare and shot are all parented under it,
            // so they leave with it.
            if (!on) return;
            // The noclip cloud appearance before its controls (fixture 10.12.5, unity.md 54):
            // every PowderTuning owner's number over the bank's, so the cutover into this tree
            // did not undress the menu's powder (unity.md 54.24; a menu save from before this
            // cutover can still carry its old menu defaults, a note for the player below).
            var t = new PowderTuning();
            // Every public float and int field is overridable as "powder.<fieldName>" with the
            // field's exact name. Fields of other types keep their defaults, and renaming a field
            // changes its key.
            foreach (var f in typeof(PowderTuning).GetFields())
            {
                if (f.FieldType == typeof(float))
                    f.SetValue(t, c.Number("powder." + f.Name, (float)f.GetValue(t)));
                else if (f.FieldType == typeof(int))
                    f.SetValue(t, Mathf.RoundToInt(c.Number("powder." + f.Name, (int)f.GetValue(t))));
            }
            root = new GameObject("Cold smoke (look pass powder)");
            var cloud = PowderCloud.Create(t, root.transform);
            // The cloud's own material takes the player's shading numbers.
            var mat = cloud.Material;
            // Without a cloud material the shading numbers are skipped, and the cloud keeps its
            // own.
            if (mat != null)
            {
                mat.SetFloat("_SunGain", c.Number("powder.sun", 1f));
                mat.SetFloat("_SkyGain", c.Number("powder.sky", 1.5f));
                mat.SetFloat("_Glow", c.Number("powder.glow", 0.25f));
                mat.SetFloat("_Density", c.Number("powder.density", 1f));
                mat.SetFloat("_Soft", c.Number("powder.soft", 0.6f));
                mat.SetFloat("_Back", c.Number("powder.back", 0.4f));
                mat.SetFloat("_Warmth", c.Number("powder.warmth", 0.7f));
                mat.SetFloat("_Debug", c.Number("powder.debug", 0f));
                mat.SetFloat("_Fill", c.Number("powder.fill", 0.8f));
            }
            // The lit code dies on a missing sun (PowderLight.Direction's grey read): the
            // street's key (Artist Talk cone rule, unity.md 8).
            var sun = c.Look != null && c.Look.key != null ? c.Look.key : RenderSettings.sun;
            if (sun == null)
                foreach (var l in Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude))
                    if (l.type == LightType.Directional) { sun = l; break; }
            // The recorded-behaviour safety switch stays on the property (the font can be off,
            // cloud OFF); the volume's drive gate no longer forks on it — the controller writes
            // the volumetrics' keywords, and the code picks which half runs (unity.md 56.16).
            if (c.Number("powder.mode", 1f) > 0.5f && PowderVolume.Supported)
            {
                var vol = PowderVolume.Create(cloud, sun, root.transform);
                vol.sigma = c.Number("powder.sigma", 6f);
                // Warm enough at the lamp to read above the channel's ceiling (verdict 9).
                vol.density = c.Number("powder.vdensity", 0.33f);
                vol.lightShare = c.Number("powder.lightshare", 0.4f);
                vol.draw = c.Number("powder.vdraw", 1f) > 0.5f;
                // A step count, so the number is rounded.
                vol.maxExt = Mathf.RoundToInt(c.Number("powder.maxext", 8f));
                var vm = vol.Material;
                if (vm != null)
                {
                    vm.SetFloat("_Sun", c.Number("powder.vsun", 0.32f));
                    vm.SetFloat("_Sky", c.Number("powder.vsky", 2.6f)); // block taken by default (56.24)
                    vm.SetFloat("_G", c.Number("powder.g", 0.72f));
                    vm.SetFloat("_Erode", c.Number("powder.erode", 0.6f));
                    vm.SetFloat("_LampShare", c.Number("powder.lampshare", 0.35f));
                    vm.SetFloat("_NoiseScale", c.Number("powder.noise", 0.9f));
                    vm.SetFloat("_Step", c.Number("powder.step", 0.35f));
                    vm.SetFloat("_Debug", c.Number("powder.debug", 0f));
                }
                // Sprites go off only when the volume was actually built.
                cloud.DrawSprites = false; // the volume is this run's showing (the hybrid's budget)
            }
            // The flare defaults on wherever the volume is: the sun's rays, the two ghosts —
            // the defaults of PowderFlare.Create, adjusted for the bench.
            if (sun != null && c.Number("powder.flare", 1f) > 0f)
            {
                var flare = PowderFlare.Create(cloud, sun, root.transform);
                flare.intensity = c.Number("powder.flare", 1f);
                flare.veil = c.Number("powder.veil", 1f);
                flare.ghosts = c.Number("powder.ghosts", 1f);
            }
            // Given the root, so OFF tears it down with the rest.
            PowderShot.Boot(root.transform); // -shot powder dresses its rider alone (orbital's pattern)
            Debug.Log("[Powder] on: max " + t.maxParticles + " puffs, sun " + (sun != null ? sun.name : "none"));
        }
    }
}
