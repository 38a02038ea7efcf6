/*
 * Each builder first drops its root onto the ground, then builds SolidMesh or LightMesh geometry
 * in the root's local space. It hands each piece to FilmSets.Part with a tinted, glowing or lights
 * material. Heights are in metres above the root, and the discs and blades face -z.
 */
using System.Globalization;
using UnityEngine;

namespace NorvaLor.FilmCamera
{
    // The street-corner props of the film sets, each standing on whatever ground is below its
    // root: a box sign on a post (boxsign), a fan of blades on a hub (blades[@..:count]) and a
    // round stamped plaque on a post, scaled (stamp[@..:scale]).
    public static class Corner
    {
        /// <summary>
        /// The ray starts 4 m above the root and runs 12 m down, so it finds ground from 4 m above
        /// to 8 m below. Triggers are ignored, and on a miss the root stays where it is.
        /// </summary>
        static void Ground(Transform root)
        {
            if (Physics.Raycast(root.position + Vector3.up * 4f, Vector3.down, out var hit, 12f,
                    ~0, QueryTriggerInteraction.Ignore))
                root.position = hit.point;
        }

        public static void BoxSign(Transform root, Material lit, Material glow)
        {
            Ground(root);
            var post = new SolidMesh();
            post.Beam(Vector3.zero, Vector3.up * 2.6f, 0.08f);
            FilmSets.Part(root, "sign post", post.ToMesh("Box sign post"), FilmSets.Tint(lit, new Color(0.2f, 0.2f, 0.22f), 0.4f, 0.7f), true);
            var box = new SolidMesh();
            box.Box(new Vector3(-0.7f, 2.6f, -0.15f), new Vector3(0.7f, 3.4f, 0.15f));
            FilmSets.Part(root, "sign box", box.ToMesh("Box sign"), FilmSets.Glow(glow, new Color(0.9f, 0.9f, 0.85f), new Color(4f, 3.6f, 3f)), false);
        }

        public static void Blades(Transform root, Material lit, string arg)
        {
            Ground(root);
            // The argument is the blade count; without one, three.
            int count = string.IsNullOrEmpty(arg) ? 3 : Mathf.Max(1, int.Parse(arg, CultureInfo.InvariantCulture));
            var steel = FilmSets.Tint(lit, new Color(0.5f, 0.5f, 0.52f), 0.5f, 0.8f);
            var mesh = new SolidMesh();
            Vector3 hub = Vector3.up * 2.2f;
            mesh.Beam(Vector3.zero, hub, 0.1f);
            // The hub disc sits 6 cm in front of the post and the blades 2 cm further out, so the
            // parts do not overlap.
            mesh.Disc(hub + Vector3.back * 0.06f, Vector3.back, 0.18f, 16);
            for (int i = 0; i < count; i++)
            {
                // The blades are spread evenly, counter-clockwise from +x: with three, they sit at
                // 0°, 120° and 240°, each 1.1 m long.
                float a = i * Mathf.PI * 2f / count;
                mesh.Beam(hub + Vector3.back * 0.08f, hub + Vector3.back * 0.08f + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 1.1f, 0.16f);
            }
            FilmSets.Part(root, "blades", mesh.ToMesh("Blades " + count), steel, true);
        }

        public static void Stamp(Transform root, Material lit, Material glow, Material lights, float scale)
        {
            Ground(root);
            // Scaling after grounding leaves the raycast position alone while every part, the
            // plaque's height included, grows with scale.
            root.localScale = Vector3.one * scale;
            var brass = FilmSets.Tint(lit, new Color(0.85f, 0.62f, 0.05f), 0.45f, 0.2f);
            var post = new SolidMesh();
            post.Beam(Vector3.zero, Vector3.up * 1.6f, 0.1f);
            post.Disc(new Vector3(0f, 2f, -0.06f), Vector3.back, 0.45f, 24);
            FilmSets.Part(root, "stamp", post.ToMesh("Stamp"), brass, true);
            var face = new SolidMesh();
            // The glowing face is smaller than the brass disc and 2 cm nearer the front, leaving a
            // brass ring 13 cm wide around it.
            face.Disc(new Vector3(0f, 2f, -0.08f), Vector3.back, 0.32f, 24);
            FilmSets.Part(root, "stamp face", face.ToMesh("Stamp face"), FilmSets.Glow(glow, new Color(0.5f, 0.05f, 0.04f), new Color(3f, 0.3f, 0.2f)), false);
            // Eight small lamps round the rim.
            var rim = new LightMesh();
            for (int i = 0; i < 8; i++)
            {
                // Eight lamps sit 45° apart on a 0.4 m radius, inside the brass disc's edge and 2
                // cm ahead of the face.
                float a = i * Mathf.PI / 4f;
                rim.Add(new Vector3(Mathf.Cos(a) * 0.4f, 2f + Mathf.Sin(a) * 0.4f, -0.1f), new Color(6f, 4f, 1.5f), 0.05f, i / 8f, 0f, 1, false);
            }
            FilmSets.Part(root, "stamp lamps", rim.ToMesh("Stamp lamps"), lights, false);
        }
    }
}
