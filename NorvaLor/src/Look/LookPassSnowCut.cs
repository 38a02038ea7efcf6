using NorvaLor.Feedback;
using UnityEngine;

namespace NorvaLor.Look
{
    /// <summary>
    /// The run's track drawn as a cut from above (unity.md 54.267, the menu's looks.py
    /// SnowCut): an edge, a crooked tongue, overhang, foot and exit cast shadows, steep
    /// edges darker, snow colour kept, the pack's snow against the crust beneath, shading
    /// normals faded. Ships: a MeshRenderer reading creates its own material instance
    /// (unity.md 24.21); the base's instance is MIRRORED after the swap, then
    /// the cut one is swapped back (30.6 register).
    /// </summary>
    public sealed class LookPassSnowCut : LookPass
    {
        public override string Key { get { return "snowcut"; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() { LookPasses.Register(new LookPassSnowCut()); } // unity.md 51.7: before the first frame

        public override void Set(bool on, LookPassContext c)
        {
            // OFF is entirely Undo.Restore; this pass keeps no state of its own.
            if (!on) { Undo.Restore(); return; }
            // The shader is loaded from a Resources path, so it has to sit under a Resources
            // folder to reach a build.
            var shader = Resources.Load<Shader>("Track/SnowTrackCut");
            // Only the first SnowTrack found is cut.
            var track = Object.FindAnyObjectByType<SnowTrack>();
            if (shader == null || track == null)
            { Debug.LogWarning("[SnowCut] no track or no shader; nothing changed"); return; }
            var mr = track.GetComponent<MeshRenderer>();
            // Unlike the check above, this leaves without a warning.
            if (mr == null || mr.sharedMaterial == null) return;
            // The Scene view sees the game's track too (Shaders.cs, unity.md 24.9): mirror
            // the instance, then swap. A runtime material is NOT serialized (unity.md 26.27).
            var cut = new Material(mr.sharedMaterial)
            {
                name = mr.sharedMaterial.name + " (edge cut)",
                shader = shader,
            };
            cut.SetFloat("_SoftLayer", c.Number("snowcut.soft", 0.035f));
            cut.SetFloat("_LipMax", c.Number("snowcut.lip", 0.014f));
            cut.SetFloat("_LipWMax", c.Number("snowcut.lipw", 0.07f));
            cut.SetFloat("_Crumble", c.Number("snowcut.crumble", 0.75f));
            cut.SetFloat("_Tilt", c.Number("snowcut.tilt", 0.25f));
            cut.SetFloat("_WallMax", c.Number("snowcut.wall", 0.015f));
            // _WallMin and _CapShare are fixed, not player numbers.
            cut.SetFloat("_WallMin", 0.003f);
            cut.SetFloat("_DepthScale", c.Number("snowcut.depth", 1.4f));
            cut.SetFloat("_CapShare", 1f);
            // Undo.cs carries the swap, and Undo.Restore heals the no-Start resurrection.
            Undo.Set("track", () => mr.sharedMaterial, x => mr.sharedMaterial = x, cut);
            Debug.Log("[SnowCut] on: the track drawn as an edge cut (" + cut.name + ")");
        }
    }
}
