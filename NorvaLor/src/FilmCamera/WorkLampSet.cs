using UnityEngine;

namespace NorvaLor.FilmCamera
{
    // Scene 05 - the work lamp
    //
    // Built from meshes under the given root: a tripod with two lamp heads on a yoke, each with a
    // glowing lens and a real spot light, a small generator beside it (frame, engine, fuel tank and
    // a glowing control panel) with a thin exhaust plume, and a cable from the generator up to the
    // tripod. The mirror flag puts the generator on the other side.

    public static class WorkLampSet
    {
        public static void Build(Transform root, Material lit, Material glow, Material lights, bool mirror)
        {
            // Stand it on whatever ground is below the root.
            if (Physics.Raycast(root.position + Vector3.up * 4f, Vector3.down, out var hit, 12f,
                    ~0, QueryTriggerInteraction.Ignore))
                root.position = hit.point;
            // s mirrors the generator, its exhaust and the cable in x.
            float s = mirror ? -1 : 1;
            Material dark = FilmSets.Tint(lit, new Color(0.05f, 0.05f, 0.06f), 0.4f, 0.6f);
            Material brass = FilmSets.Tint(lit, new Color(0.85f, 0.62f, 0.05f), 0.45f, 0.2f);
            Material red = FilmSets.Tint(lit, new Color(0.55f, 0.05f, 0.03f), 0.55f, 0.1f);
            Material steel = FilmSets.Tint(lit, new Color(0.35f, 0.35f, 0.37f), 0.5f, 0.8f);

            // ---- tripod: three braced legs and the centre pole ----
            var bone = new LightMesh();
            Vector3 top = Vector3.zero;
            SolidMesh tri = new SolidMesh();
            for (int i = 0; i < 3; i++)
            {
                // Legs sit 120° apart at radius 0.7, turned by 0.4 rad, and meet at 1.15 m.
                float a = i * Mathf.PI * 2 / 3f + 0.4f;
                tri.Beam(top + new Vector3(Mathf.Cos(a) * 0.7f, 0.02f, Mathf.Sin(a) * 0.7f),
                         top + Vector3.up * 1.15f, 0.032f);
            }
            // The pole starts at 1.1, below the legs' 1.15 meeting point, so the joint shows no
            // gap.
            tri.Beam(top + Vector3.up * 1.1f, top + Vector3.up * 2.3f, 0.042f);
            FilmSets.Part(root, "lamp tripod", tri.ToMesh("Work lamp tripod"), dark, true);

            // ---- the lamps, two up top on a yoke, each aimed a little outward ----
            SolidMesh heads = new SolidMesh();
            // Each head aims at aim shifted by dx*3, which splays the heads. For dx 0.27 the
            // direction is (0.54, -2.46, 6), out and down.
            Vector3 aim = new Vector3(0f, 0, 6f);
            // the yoke bar across the pole, heads tilted to each end
            heads.Box(top + new Vector3(-0.44f, 2.28f, -0.03f), top + new Vector3(0.44f, 2.34f, 0.03f));
            foreach (float dx in new[] { -0.27f, 0.27f })
            {
                Vector3 pos = top + new Vector3(dx, 2.46f, 0);
                Vector3 dir = (aim + new Vector3(dx * 3f, 0, 0) - pos).normalized;
                Quaternion q = Quaternion.LookRotation(dir);
                Box(heads, pos, new Vector3(0.3f, 0.24f, 0.13f), q); // lamp head
                bone.Add(pos + dir * 0.075f, new Color(16f, 13f, 9f), 0.17f); // glowing lens
                // the real light sits just in front of the lens, aimed ten metres out
                FilmSets.Lamp(root, pos + dir * 0.12f, new Color(1f, 0.86f, 0.66f),
                    22f, 30f, pos + dir * 10f, 78f, dx < 0);
            }
            FilmSets.Part(root, "lamp heads", heads.ToMesh("Work lamp heads"), brass, true);

            // ---- generator set: steel frame, dark engine block, red fuel tank, glowing panel ----
            Vector3 gen = new Vector3(-2.1f * s, 0, -0.9f);
            SolidMesh frame = new SolidMesh();
            // Two inverted-U tubes at z ±0.3. The beams below join their feet.
            foreach (float dx in new[] { -0.3f, 0.3f })
                frame.Tube(new[] { gen + new Vector3(-0.42f, 0.02f, dx), gen + new Vector3(-0.42f, 0.55f, dx),
                                   gen + new Vector3(0.42f, 0.55f, dx), gen + new Vector3(0.42f, 0.02f, dx) }, 0.018f, 6);
            frame.Beam(gen + new Vector3(-0.42f, 0.02f, -0.3f), gen + new Vector3(-0.42f, 0.02f, 0.3f), 0.03f);
            frame.Beam(gen + new Vector3(0.42f, 0.02f, -0.3f), gen + new Vector3(0.42f, 0.02f, 0.3f), 0.03f);
            FilmSets.Part(root, "generator frame", frame.ToMesh("Generator frame"), steel, true);
            SolidMesh body = new SolidMesh();
            // Kept inside the frame: x within ±0.42, z within ±0.3.
            body.Box(gen + new Vector3(-0.32f, 0.05f, -0.22f), gen + new Vector3(0.30f, 0.38f, 0.22f));
            FilmSets.Part(root, "generator engine", body.ToMesh("Generator engine"), dark, true);
            // the fuel tank is a narrow-topped trapezoid sitting on the engine
            SolidMesh tank = new SolidMesh();
            // Its base at 0.40 clears the engine top at 0.38, and its top at 0.53 stays under the
            // frame rail at 0.55.
            tank.Frustum(gen + new Vector3(-0.30f, 0.40f, -0.20f), gen + new Vector3(0.30f, 0.53f, 0.20f),
                0.52f, 0.34f);
            FilmSets.Part(root, "generator tank", tank.ToMesh("Generator tank"), red, true);
            // the control panel steps proud of the engine body, a raised inset face
            SolidMesh panel = new SolidMesh();
            // The panel runs x 0.31 to 0.34, so it stands 1 to 4 cm proud of the engine face at
            // 0.30.
            panel.Box(gen + new Vector3(0.31f, 0.12f, -0.12f), gen + new Vector3(0.34f, 0.30f, 0.12f));
            FilmSets.Part(root, "generator panel", panel.ToMesh("Generator panel"), FilmSets.Glow(glow,
                new Color(0.1f, 0.1f, 0.1f), new Color(0.05f, 0.40f, 0.10f), 0.5f, 0f), false);
            // The glow point at x 0.35 sits just in front of the panel face at 0.34.
            bone.Add(gen + new Vector3(0.35f, 0.26f, 0.08f), new Color(0.4f, 3f, 0.6f), 0.02f);

            // exhaust: a thin plume off the back of the engine
            FilmSets.Smoke(root, gen + new Vector3(-0.38f, 0.30f, 0.15f),
                Quaternion.LookRotation(new Vector3(-s, 0.4f, 0.2f)), 18,
                new Color(0.40f, 0.38f, 0.36f), new Color(0.28f, 0.29f, 0.32f), 0.22f, 2f, 0.5f);

            // Copied so the _WaterY change affects only this set's glow.
            var m = new Material(lights);
            m.SetFloat("_WaterY", -1000f);
            // Must follow every bone.Add call, both lenses and the panel point, or those glows are
            // left out.
            FilmSets.Part(root, "lamp glow", bone.ToMesh("Work lamp glow", 6f), m, false);

            // a cable from the generator up to the tripod, the lamp is tethered, not dropped
            SolidMesh cord = new SolidMesh();
            // The two middle points carry no gen offset, so the cable's ground run stays fixed
            // relative to the tripod.
            cord.Tube(new[] { gen + new Vector3(0.34f, 0.2f, 0f), gen + new Vector3(0.6f, 0.03f, 0.1f),
                              new Vector3(-0.9f * s, 0.03f, -0.2f), new Vector3(0.1f, 0.05f, 0.15f), top + Vector3.up * 2f }, 0.012f, 6);
            FilmSets.Part(root, "lamp cable", cord.ToMesh("Work lamp cable"), dark, true);
        }

        /// <summary>
        /// An oriented box: c is the centre, s the full size, q the turn. Faces are built +z, -z,
        /// +y, -y, +x, -x.
        /// </summary>
        private static void Box(SolidMesh m, Vector3 c, Vector3 s, Quaternion q)
        {
            Vector3 hx = q * new Vector3(s.x * 0.5f, 0, 0), hy = q * new Vector3(0, s.y * 0.5f, 0),
                    hz = q * new Vector3(0, 0, s.z * 0.5f);
            Vector3 P(float x, float y, float z) { return c + hx * x + hy * y + hz * z; }
            m.Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1));
            m.Quad(P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1));
            m.Quad(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1));
            m.Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1));
            m.Quad(P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1));
            m.Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1));
        }
    }
}
