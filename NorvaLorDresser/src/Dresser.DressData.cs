using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Dresser
{
    // One picture placed on the wall: where it hangs (the wall normal points OUT of it),
    // how big (metres across), which way it hangs, and what it is pinned UNDER.
    [Serializable]
    public sealed class DressPlacement
    {
        /// <summary>
        /// Must stay unique: DressLayer keeps one quad per id, so a repeated id leaves only one of
        /// those placements on the wall.
        /// </summary>
        public string id;          // unique, within the file
        public string picture;     // the file name in the picture folder
        public Vector3 position;
        public Vector3 normal = Vector3.forward; // pointing away from the wall, world space
        public float width = 0.3f; // metres across; height follows the picture's own proportions
        public float spin;         // degrees, about its own normal
        public int layer;          // 0 = against the wall; higher = pinned over the ones below
        public string on;          // the file the wall was, for display
    }

    [Serializable]
    public sealed class DressFile
    {
        public int version = 1;
        public string street = "gough";
        public List<DressPlacement> placements = new List<DressPlacement>();
    }

    // The pure part of the dressing: the file and the geometry are functions of their
    // inputs. Unity's own serializer, one file the street owns, editable in any editor.
    public static class DressData
    {
        public const float Lift = 0.006f;      // off the wall
        public const float LayerStep = 0.002f; // each pinned picture a hair further out
        public const float MinWidth = 0.03f, MaxWidth = 12f;

        public static string ToJson(DressFile f) => JsonUtility.ToJson(f ?? new DressFile(), true);

        public static DressFile FromJson(string json)
        {
            // Blank text gives a fresh empty file, but text that will not parse gives null, so
            // callers can tell "nothing yet" from "unreadable".
            if (string.IsNullOrWhiteSpace(json)) return new DressFile();
            DressFile f;
            try { f = JsonUtility.FromJson<DressFile>(json); }
            catch (Exception) { return null; }
            if (f == null) return null;
            if (f.placements == null) f.placements = new List<DressPlacement>();
            // A placement with no picture could never be hung, so it is dropped rather than kept.
            f.placements.RemoveAll(p => p == null || string.IsNullOrEmpty(p.picture));
            foreach (var p in f.placements) Tidy(p);
            return f;
        }

        public static void Tidy(DressPlacement p)
        {
            // Normalising a zero vector gives zero, so a missing normal falls back to +Z first.
            if (p.normal.sqrMagnitude < 1e-8f || float.IsNaN(p.normal.x)) p.normal = Vector3.forward;
            p.normal = p.normal.normalized;
            // Zero or negative width returns to the 0.3 default instead of clamping to MinWidth;
            // 50 clamps to 12.
            if (float.IsNaN(p.width) || p.width <= 0f) p.width = 0.3f;
            p.width = Mathf.Clamp(p.width, MinWidth, MaxWidth);
            // Folds any angle into [0, 360): -30 becomes 330, 725 becomes 5.
            p.spin = Mathf.Repeat(float.IsNaN(p.spin) ? 0f : p.spin, 360f);
            // Twelve hex characters from a fresh GUID.
            if (string.IsNullOrEmpty(p.id)) p.id = System.Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        // An unrotated Unity quad faces +Z; look the way the normal points, then spin
        // about it.
        public static Quaternion Rotation(DressPlacement p)
        {
            var n = p.normal.sqrMagnitude > 1e-8f ? p.normal.normalized : Vector3.forward;
            var up = Vector3.ProjectOnPlane(Vector3.up, n);
            // On a floor or ceiling the world up has nothing across the surface, so +Z serves as
            // up instead.
            if (up.sqrMagnitude < 1e-4f) up = Vector3.ProjectOnPlane(Vector3.forward, n);
            return Quaternion.AngleAxis(-p.spin, n) * Quaternion.LookRotation(-n, up.normalized);
        }

        /// <summary>
        /// Layer 2 sits 0.006 + 2 × 0.002 = 0.010 m off the wall; negative layers count as 0.
        /// </summary>
        public static Vector3 Position(DressPlacement p) =>
            p.position + p.normal.normalized * (Lift + LayerStep * Mathf.Max(0, p.layer));

        // The quad is a unit quad in local space; width across, height by the picture.
        public static Vector3 Scale(DressPlacement p, int pictureWidth, int pictureHeight)
        {
            // Height over width: a 1200×800 picture at 0.3 m across is 0.2 m tall. An unknown size
            // gives a square.
            float aspect = pictureWidth > 0 && pictureHeight > 0 ? (float)pictureHeight / pictureWidth : 1f;
            return new Vector3(p.width, p.width * aspect, 1f);
        }

        // What this one would be pinned UNDER: the top of the stack at the aimed place.
        public static int TopLayer(IEnumerable<DressPlacement> all, Vector3 at, float radius)
        {
            // Starting at -1 makes an empty spot answer layer 0.
            int top = -1;
            foreach (var p in all) if ((p.position - at).sqrMagnitude <= radius * radius) top = Mathf.Max(top, p.layer);
            return top + 1;
        }
    }
}
