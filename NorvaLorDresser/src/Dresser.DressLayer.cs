/*
 * Puts a DressFile up as quads, one for each placement whose picture resolves, each with a cached
 * alpha-clipped Lit material. At scene load, Boot builds one from the street's Resources file when
 * the Dresser is not running. Otherwise Make is called with a picture lookup and a flag for
 * whether quads get colliders. Show can be called again with an edited file: quads keyed by
 * placement id are reused and re-posed, and quads for ids no longer shown are destroyed. IdOf and
 * QuadOf map between a quad and its id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Dresser
{
    // The dressing, put up: one quad per placement, each with its picture's own
    // alpha-clipped material.
    public sealed class DressLayer : MonoBehaviour
    {
        public const string ResourcesFile = "Dresser/placements";

        /// <summary>
        /// Pickable quads are put on this layer when they are created.
        /// </summary>
        public int PickLayer = 2; // Unity's built-in Ignore Raycast

        static readonly int BaseMap = Shader.PropertyToID("_BaseMap"), BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int Cutoff = Shader.PropertyToID("_Cutoff");

        /// <summary>
        /// Keyed by picture name, ignoring case. An entry is reused only while it still holds the
        /// same texture object.
        /// </summary>
        readonly Dictionary<string, Material> materials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, GameObject> quads = new Dictionary<string, GameObject>();
        Shader lit;
        Func<string, Texture2D> pictures;

        /// <summary>
        /// Read only when a quad is created, so changing it later leaves the colliders of existing
        /// quads as they were.
        /// </summary>
        public bool Pickable; // colliders only while placing

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Dresser.Wanted(Environment.GetCommandLineArgs())) return; // the Dresser draws its own quads
            var f = Resources.Load<TextAsset>(ResourcesFile);
            if (f == null) return;
            var file = DressData.FromJson(f.text);
            if (file == null || file.placements.Count == 0) return;
            // A null folder means no folder is scanned, so only pictures under
            // Resources/Dresser/Pictures resolve.
            var pictures = new DressPictures(null); // the shipped set plus any Resources/Dresser/Pictures
            Make(file, pictures.Get, pickable: false);
            Debug.Log("[Dresser] the street's dressing: " + file.placements.Count + " pictures (Resources/" + ResourcesFile + ")");
        }

        public static DressLayer Make(DressFile f, Func<string, Texture2D> pictures, bool pickable)
        {
            var go = new GameObject("Dressing");
            var world = GameObject.Find("World");
            if (world != null) go.transform.SetParent(world.transform, false);
            var l = go.AddComponent<DressLayer>();
            // pictures and Pickable are set before Show, which reads both.
            l.pictures = pictures;
            l.Pickable = pickable;
            l.Show(f);
            return l;
        }

        Material MaterialFor(string picture, Texture2D t)
        {
            Material m;
            // A picture read again from disk is a new texture object, so it gets a new material
            // here instead of the old one.
            if (materials.TryGetValue(picture, out m) && m != null && m.GetTexture(BaseMap) == t) return m;
            if (lit == null) lit = Shader.Find("Universal Render Pipeline/Lit");
            m = new Material(lit) { name = "Dress_" + picture };
            m.SetTexture(BaseMap, t);
            m.SetColor(BaseColor, Color.white);
            m.SetFloat("_Smoothness", 0.25f);
            m.SetFloat("_Metallic", 0f);
            m.SetFloat("_AlphaClip", 1f);
            m.SetFloat(Cutoff, 0.5f);
            // Pixels with alpha under 0.5 are cut out rather than blended.
            m.EnableKeyword("_ALPHATEST_ON");
            materials[picture] = m;
            return m;
        }

        public void Show(DressFile f)
        {
            var seen = new HashSet<string>();
            foreach (var p in f.placements)
            {
                var t = pictures != null ? pictures(p.picture) : null;
                if (t == null) continue; // a picture the folder no longer has: left out, not faked
                // Only ids with a resolved picture count as seen, so a placement whose picture is
                // gone loses its quad below. Two placements with the same id share one quad, and
                // the later one wins.
                seen.Add(p.id);
                GameObject quad;
                if (!quads.TryGetValue(p.id, out quad) || quad == null)
                {
                    quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    quad.transform.SetParent(transform, false);
                    var col = quad.GetComponent<Collider>();
                    // DestroyImmediate removes the collider before this call returns, rather than
                    // at the end of the frame.
                    if (!Pickable) UnityEngine.Object.DestroyImmediate(col);
                    else quad.layer = PickLayer;
                    quad.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
                    quads[p.id] = quad;
                }
                quad.name = "Dress " + p.picture + " " + p.id;
                quad.GetComponent<MeshRenderer>().sharedMaterial = MaterialFor(p.picture, t);
                // World-space pose: the quad is lifted 0.006 m off the wall plus 0.002 m per
                // layer, so layer 2 sits 0.010 m out along the normal.
                quad.transform.SetPositionAndRotation(DressData.Position(p), DressData.Rotation(p));
                // A placement 0.3 m wide with a 400×200 picture becomes 0.3 × 0.15.
                quad.transform.localScale = DressData.Scale(p, t.width, t.height);
            }
            // The keys are copied first because removing from the dictionary while enumerating it
            // would throw.
            foreach (var id in new List<string>(quads.Keys))
                if (!seen.Contains(id))
                {
                    if (quads[id] != null) Destroy(quads[id]);
                    quads.Remove(id);
                }
        }

        public string IdOf(GameObject q)
        {
            // A linear scan over the quads that returns null when q is not one of them.
            foreach (var kv in quads) if (kv.Value == q) return kv.Key;
            return null;
        }

        public GameObject QuadOf(string id) => id != null && quads.TryGetValue(id, out var q) ? q : null;
    }
}
