/*
 * Builds a pier film set in one static pass. Each kind of geometry collects in its own SolidMesh
 * or LightMesh builder, and the builder is then turned into a mesh and attached under root with a
 * material through FilmSets.Part. Seven shop bays repeat along the deck, and FilmSets.Hash varies
 * them. Lamp points feed a lamp mesh and two mirror meshes, whose copied materials each carry
 * their own _WaterY height. Build finally adds a PierWheel component that holds the wheel's ring
 * and sets its angle each LateUpdate from FilmClock.Now. SetLibrary holds textures that the deck
 * and sheds read through FilmSets.Lib.
 */
namespace NorvaLor.FilmCamera
{
    using UnityEngine;

    /// <summary>
    /// The dock: a moving-picture pier, decking on offset piles over open water, sheds and shops
    /// along both sides with signs and canvas awnings, and a big wheel at the far end that turns
    /// the whole time.
    /// </summary>
    public sealed class PierWheel : MonoBehaviour
    {
        /// <summary>Deck surface height above sea level (boards sit at DeckY up, railing caps to DeckY + 1).</summary>
        public const float DeckY = 3f;
        /// <summary>Pier length along X, starting at the origin. Kept as a constant so frame pieces line up.</summary>
        public const float Length = 260f;
        /// <summary>Deck half-width; the pier's centerline is Z = 0 and the deck runs -18..18.</summary>
        public const float HalfWidth = 18f;
        /// <summary>The wheel's axle, out past the last shed (Quaternion.Euler(0, 90, 0) of a +Z circle gives a wheel in the YZ plane).</summary>
        public const float WheelX = 215f;
        /// <summary>The wheel's rim radius and hub height above the deck.</summary>
        public const float WheelR = 21f, WheelHub = 26f;
        /// <summary>Spokes and gondolas on the wheel.</summary>
        public const float Spokes = 36f;

        /// <summary>
        /// The turning ring. Only Build sets it, when it adds this component, and LateUpdate skips
        /// the rotation while it is unset, so a PierWheel added any other way stays still.
        /// </summary>
        Transform wheel;

        /// <summary>
        /// Builds the whole pier under root: water, deck, railing, shops, lamps with their
        /// reflections, and the turning wheel.
        /// </summary>
        public static void Build(Transform root, Material lit, Material glow, Material lights)
        {
            // Materials are derived from the lit and glow base materials. lights is not used here;
            // it is copied with new Material further down wherever a lamp mesh needs its own
            // _WaterY.
            var wood = FilmSets.Tint(lit, new Color(0.36f, 0.27f, 0.2f), 0.15f, 0f);
            var woodGlow = FilmSets.Glow(glow, new Color(0.55f, 0.42f, 0.32f), new Color(0.05f, 0.03f, 0.02f), 0.15f, 0f);
            var roofMat = FilmSets.Tint(lit, new Color(0.9f, 0.92f, 0.96f), 0.25f, 0f);
            var awning = FilmSets.Glow(glow, new Color(0.85f, 0.86f, 0.9f), new Color(0.12f, 0.12f, 0.15f), 0.4f, 0.6f);
            var window = FilmSets.Glow(glow, new Color(0.1f, 0.08f, 0.06f), new Color(1.3f, 0.8f, 0.4f), 0.2f, 0f);
            var water = FilmSets.Tint(lit, new Color(0.012f, 0.02f, 0.035f), 0.93f, 0f);
            var iron = FilmSets.Tint(lit, new Color(0.07f, 0.07f, 0.08f), 0.3f, 0.5f);

            // One flat quad 6000 units square at local Y 0, the sea level that DeckY and the
            // _WaterY values below are measured from.
            var wseaM = new SolidMesh();
            wseaM.Quad(new Vector3(-3000f, 0f, -3000f), new Vector3(-3000f, 0f, 3000f),
                new Vector3(3000f, 0f, 3000f), new Vector3(3000f, 0f, -3000f));
            FilmSets.Part(root, "water", wseaM.ToMesh("Pier water"), water, false);

            // Lib is tested as a Unity object, so when no library is loaded the deck and shed
            // surfaces receive null textures alongside their colors.
            var tones = FilmSets.Lib;
            var deckMat = FilmSets.Surface(lit, tones ? tones.wood : null, null,
                new Color(0.42f, 0.36f, 0.31f), 0.62f, default, 1f);
            var smallMat = FilmSets.Surface(lit, tones ? tones.darkWood : null, tones ? tones.darkWoodNormal : null,
                new Color(0.78f, 0.62f, 0.5f), 0.2f, new Color(0.03f, 0.02f, 0.012f), 1f);
            var trimMat = FilmSets.Glow(glow, new Color(0.78f, 0.74f, 0.66f), new Color(0.05f, 0.04f, 0.03f), 0.3f, 0f);
            var canvasMat = FilmSets.Glow(glow, new Color(0.2f, 0.33f, 0.34f), new Color(0.015f, 0.02f, 0.02f), 0.3f, 0f);
            var snow = FilmSets.Tint(lit, new Color(0.9f, 0.92f, 0.96f), 0.3f, 0f);

            // The frame slab spans DeckY - 0.6 to DeckY - 0.02, leaving exactly 0.02 for the
            // boards on top.
            var pframe = new SolidMesh();
            pframe.Box(new Vector3(0f, DeckY - 0.6f, -HalfWidth), new Vector3(Length, DeckY - 0.02f, HalfWidth));
            // Pile rows every 8 units from X 4 give 32 rows (4, 12 … 252). Each row has four piles
            // at Z ±17.5 and ±6, running from 1 unit below the water up to the frame's underside.
            for (var j = 4f; j < Length; j += 8f)
                foreach (var z in new[] { -(HalfWidth - 0.5f), -HalfWidth / 3f, HalfWidth / 3f, HalfWidth - 0.5f })
                    pframe.Tube(new[] { new Vector3(j, -1f, z), new Vector3(j, DeckY - 0.6f, z) }, 0.32f, 8);
            FilmSets.Part(root, "deck frame", pframe.ToMesh("Pier deck frame"), wood, true);
            // The boards are a 0.02-thick slab from the frame's top to DeckY, so the walking
            // surface is exactly DeckY.
            var pdeck = new SolidMesh();
            pdeck.Box(new Vector3(0f, DeckY - 0.02f, -HalfWidth),
                new Vector3(Length, DeckY, HalfWidth));
            FilmSets.Part(root, "deck boards", pdeck.ToMeshUV("Pier boards", 2.4f, 2.4f), deckMat, true);

            // Railings run along both long edges, 0.2 in from the deck edge; the ends at X 0 and
            // Length get none.
            var prails = new SolidMesh();
            foreach (var z in new[] { -(HalfWidth - 0.2f), HalfWidth - 0.2f })
            {
                // Posts stand every 2.4 units from X 0 to Length, each 1.05 tall, topped by a
                // small cap just above the handrail.
                for (var j = 0f; j <= Length; j += 2.4f)
                {
                    prails.Box(new Vector3(j - 0.07f, DeckY, z - 0.07f), new Vector3(j + 0.07f, DeckY + 1.05f, z + 0.07f));
                    prails.Box(new Vector3(j - 0.1f, DeckY + 1.12f, z - 0.1f), new Vector3(j + 0.1f, DeckY + 1.18f, z + 0.1f));
                }
                // A continuous handrail 1 to 1.12 above the deck and a thin mid rail at 0.5 tie
                // the posts together along the full length.
                prails.Box(new Vector3(0f, DeckY + 1f, z - 0.09f), new Vector3(Length, DeckY + 1.12f, z + 0.09f));
                prails.Box(new Vector3(0f, DeckY + 0.5f, z - 0.03f), new Vector3(Length, DeckY + 0.56f, z + 0.03f));
            }
            FilmSets.Part(root, "railing", prails.ToMesh("Pier railing"), iron, true);

            // Each builder collects one material's geometry for all seven bays, so the whole row
            // of shops becomes a handful of meshes; the three sign builders later get one color
            // each.
            var pSHEDS = new SolidMesh();
            var pBATON = new SolidMesh();
            var pROOFS = new SolidMesh();
            var pGLASS = new SolidMesh();
            var ptrim = new SolidMesh();
            var pAWNING = new SolidMesh();
            var pSIGNS = new[] { new SolidMesh(), new SolidMesh(), new SolidMesh() };
            var psnow = new SolidMesh();
            var plamps = new LightMesh();
            var pMIRROR = new LightMesh();
            // Seven bays start at X 8 and step 25, each 20 long, leaving a 5-unit gap between
            // bays. The last spans 158 to 178, short of the wheel at WheelX 215.
            for (var i = 0; i < 7; i++)
            {
                float x0 = 8 + i * 25f, x1 = x0 + 20f;
                foreach (var s in new[] { -1f, 1f })
                {
                    // sh is 1 for the +Z side and 2 for the -Z side. It seeds the FilmSets.Hash
                    // calls below, so the two facing sheds of a bay vary independently.
                    var sh = s > 0 ? 1 : 2;
                    // a is the shop front facing the centerline (Z ±5) and b the back (Z ±15),
                    // which leaves a 10-wide walkway. lo and hi sort them so boxes get ordered
                    // corners on either side.
                    float a = s * 5f, b = s * 15f;
                    float lo = Mathf.Min(a, b), hi = Mathf.Max(a, b);
                    // Wall height is 6.5 plus twice the hash; a hash of 0.5 gives walls to DeckY +
                    // 7.5 and the ridge 3.5 above that.
                    var shed = 6.5f + 2f * FilmSets.Hash(i, sh);
                    pSHEDS.Box(new Vector3(x0, DeckY, lo), new Vector3(x1, DeckY + shed, hi));
                    var midz = (lo + hi) * 0.5f;
                    var roof = DeckY + shed + 3.5f;
                    // The two roof slopes rise from eaves 0.7 past each wall to the ridge over
                    // midz and overhang 0.5 at both ends. The second slope lists its corners in
                    // the opposite order, so it faces the other way.
                    pROOFS.Quad(new Vector3(x0 - 0.5f, DeckY + shed - 0.1f, lo - 0.7f), new Vector3(x0 - 0.5f, roof, midz),
                        new Vector3(x1 + 0.5f, roof, midz), new Vector3(x1 + 0.5f, DeckY + shed - 0.1f, lo - 0.7f));
                    pROOFS.Quad(new Vector3(x1 + 0.5f, DeckY + shed - 0.1f, hi + 0.7f), new Vector3(x1 + 0.5f, roof, midz),
                        new Vector3(x0 - 0.5f, roof, midz), new Vector3(x0 - 0.5f, DeckY + shed - 0.1f, hi + 0.7f));
                    // Gable ends: a quad whose last two corners are equal collapses to a triangle
                    // filling the end wall up to the ridge; x0 and x1 use opposite corner order.
                    pSHEDS.Quad(new Vector3(x0, DeckY + shed, lo), new Vector3(x0, DeckY + shed, hi),
                        new Vector3(x0, roof, midz), new Vector3(x0, roof, midz));
                    pSHEDS.Quad(new Vector3(x1, DeckY + shed, hi), new Vector3(x1, DeckY + shed, lo),
                        new Vector3(x1, roof, midz), new Vector3(x1, roof, midz));
                    // A fascia board 0.7 out in front of the shop face. Taking Min/Max with fz + s
                    // * 0.08 gives a 0.08-thick board on either side. Its bottom at shed - 0.45 is
                    // where the battens stop.
                    var fz = a + s * 0.7f;
                    ptrim.Box(new Vector3(x0 - 0.5f, DeckY + shed - 0.45f, Mathf.Min(fz, fz + s * 0.08f)),
                        new Vector3(x1 + 0.5f, DeckY + shed - 0.05f, Mathf.Max(fz, fz + s * 0.08f)));
                    // (i + sh) is even on exactly one side per bay, so each bay gets one cupola
                    // and its side alternates: +Z for odd i, -Z for even i.
                    if ((i + sh) % 2 == 0)
                    {
                        var tcx = (x0 + x1) * 0.5f;
                        // The cupola is a 2.4-wide box sunk 0.8 into the ridge. Four triangular
                        // faces cap it, each a quad with a doubled apex, meeting 3 units above the
                        // ridge.
                        pSHEDS.Box(new Vector3(tcx - 1.2f, roof - 0.8f, midz - 1.2f), new Vector3(tcx + 1.2f, roof + 1.6f, midz + 1.2f));
                        pROOFS.Quad(new Vector3(tcx - 1.5f, roof + 1.6f, midz - 1.5f), new Vector3(tcx, roof + 3f, midz),
                            new Vector3(tcx, roof + 3f, midz), new Vector3(tcx + 1.5f, roof + 1.6f, midz - 1.5f));
                        pROOFS.Quad(new Vector3(tcx + 1.5f, roof + 1.6f, midz + 1.5f), new Vector3(tcx, roof + 3f, midz),
                            new Vector3(tcx, roof + 3f, midz), new Vector3(tcx - 1.5f, roof + 1.6f, midz + 1.5f));
                        pROOFS.Quad(new Vector3(tcx - 1.5f, roof + 1.6f, midz + 1.5f), new Vector3(tcx, roof + 3f, midz),
                            new Vector3(tcx, roof + 3f, midz), new Vector3(tcx - 1.5f, roof + 1.6f, midz - 1.5f));
                        pROOFS.Quad(new Vector3(tcx + 1.5f, roof + 1.6f, midz - 1.5f), new Vector3(tcx, roof + 3f, midz),
                            new Vector3(tcx, roof + 3f, midz), new Vector3(tcx + 1.5f, roof + 1.6f, midz + 1.5f));
                    }
                    var fy = a;
                    var tlz = a + s * 0.06f;
                    // Vertical battens 0.08 wide and 0.06 deep, every 0.6 along the front from x0
                    // + 0.3, standing from the deck up to the fascia.
                    for (var jx = x0 + 0.3f; jx < x1; jx += 0.6f)
                        pBATON.Box(new Vector3(jx - 0.04f, DeckY, Mathf.Min(fy, tlz)), new Vector3(jx + 0.04f, DeckY + shed - 0.45f, Mathf.Max(fy, tlz)));
                    // Gives 3 or 4 shops per front while the hash stays below 1. A hash of 0.6
                    // gives 3 + (int)1.194 = 4, so w = 20 / 4 = 5; a hash under about 0.5 gives 3
                    // shops 6.67 wide.
                    var shops = 3 + (int)(FilmSets.Hash(i, sh + 4) * 1.99f);
                    var w = (x1 - x0) / shops;
                    for (var v = 0; v < shops; v++)
                    {
                        // Each shop is inset 0.5 at both ends, leaving 1 unit of wall between
                        // neighbours.
                        float sx0 = x0 + v * w + 0.5f, sx1 = sx0 + w - 1f;
                        var gz = a + s * 0.03f;
                        float glz = Mathf.Min(gz, gz + s * 0.05f), ghz = Mathf.Max(gz, gz + s * 0.05f);
                        // The hash puts the 1.1-wide door at the left end (sx0) or the right end
                        // (sx1 - 1.1), and the display window fills the rest 0.2 clear of the
                        // door. For w = 5 with the door on the left, the window runs from x0 + 1.8
                        // to x0 + 4.5.
                        var dx = FilmSets.Hash(i * 7 + v, sh) > 0.5f ? sx0 : sx1 - 1.1f;
                        var odx = dx == sx0 ? sx0 + 1.3f : sx0;
                        var odx2 = dx == sx0 ? sx1 : sx1 - 1.3f;
                        // The glass sits 0.03 to 0.08 out from the face. The window spans 0.75 to
                        // 2.9 above the deck and the door pane 0.05 to 2.3.
                        pGLASS.Box(new Vector3(odx, DeckY + 0.75f, glz), new Vector3(odx2, DeckY + 2.9f, ghz));
                        pGLASS.Box(new Vector3(dx + 0.1f, DeckY + 0.05f, glz), new Vector3(dx + 1f, DeckY + 2.3f, ghz));
                        float glz2 = Mathf.Min(gz, gz + s * 0.16f), ghz2 = Mathf.Max(gz, gz + s * 0.16f);
                        ptrim.Box(new Vector3(odx - 0.12f, DeckY + 0.6f, glz2), new Vector3(odx2 + 0.12f, DeckY + 0.75f, ghz2));
                        ptrim.Box(new Vector3(odx - 0.12f, DeckY + 2.9f, glz2), new Vector3(odx2 + 0.12f, DeckY + 3.05f, ghz2));
                        // Lerp at 0, 1/3, 2/3 and 1 places four mullions: two at the window edges
                        // and two dividing it into three panes.
                        for (var v2 = 0; v2 <= 3; v2++)
                        {
                            var jz = Mathf.Lerp(odx, odx2, v2 / 3f);
                            ptrim.Box(new Vector3(jz - 0.05f, DeckY + 0.75f, glz2), new Vector3(jz + 0.05f, DeckY + 2.9f, ghz2));
                        }
                        // Two jambs and a lintel frame the door to a height of 2.4, just above its
                        // pane.
                        ptrim.Box(new Vector3(dx, DeckY, glz2), new Vector3(dx + 0.1f, DeckY + 2.4f, ghz2));
                        ptrim.Box(new Vector3(dx + 1f, DeckY, glz2), new Vector3(dx + 1.1f, DeckY + 2.4f, ghz2));
                        ptrim.Box(new Vector3(dx, DeckY + 2.3f, glz2), new Vector3(dx + 1.1f, DeckY + 2.4f, ghz2));
                        float pyx = a + s * 0.05f, pyx2 = a + s * 1.15f;
                        // The awning slopes from 3.5 at the front to 3.15, 1.15 units out. The
                        // same quad is added twice with reversed corner order so both faces exist.
                        pAWNING.Quad(new Vector3(sx0, DeckY + 3.5f, pyx), new Vector3(sx1, DeckY + 3.5f, pyx),
                            new Vector3(sx1, DeckY + 3.15f, pyx2), new Vector3(sx0, DeckY + 3.15f, pyx2));
                        pAWNING.Quad(new Vector3(sx1, DeckY + 3.5f, pyx), new Vector3(sx0, DeckY + 3.5f, pyx),
                            new Vector3(sx0, DeckY + 3.15f, pyx2), new Vector3(sx1, DeckY + 3.15f, pyx2));
                        // The snow layer copies the awning 0.06 higher, 0.05 narrower at each end
                        // and 0.05 short of its lip, again in both windings.
                        psnow.Quad(new Vector3(sx0 + 0.05f, DeckY + 3.56f, pyx), new Vector3(sx1 - 0.05f, DeckY + 3.56f, pyx),
                            new Vector3(sx1 - 0.05f, DeckY + 3.22f, pyx2 - s * 0.05f), new Vector3(sx0 + 0.05f, DeckY + 3.22f, pyx2 - s * 0.05f));
                        psnow.Quad(new Vector3(sx1 - 0.05f, DeckY + 3.56f, pyx), new Vector3(sx0 + 0.05f, DeckY + 3.56f, pyx),
                            new Vector3(sx0 + 0.05f, DeckY + 3.22f, pyx2 - s * 0.05f), new Vector3(sx1 - 0.05f, DeckY + 3.22f, pyx2 - s * 0.05f));
                        // The sign is 3.2 wide, centred on the shop, 0.8 tall and 0.12 deep. The
                        // hash times 2.99 picks one of the three sign builders; a hash of 0.7
                        // gives (int)2.093 = 2.
                        float cox = (sx0 + sx1) * 0.5f - 1.6f, cox2 = cox + 3.2f;
                        float coilz = Mathf.Min(a, a + s * 0.12f), coihz = Mathf.Max(a, a + s * 0.12f);
                        pSIGNS[(int)(FilmSets.Hash(i * 5 + v, sh + 8) * 2.99f)].Box(new Vector3(cox, DeckY + 3.75f, coilz), new Vector3(cox2, DeckY + 4.55f, coihz));
                        ptrim.Box(new Vector3(cox - 0.08f, DeckY + 3.68f, Mathf.Min(a, a + s * 0.16f)),
                            new Vector3(cox2 + 0.08f, DeckY + 3.75f, Mathf.Max(a, a + s * 0.16f)));
                        ptrim.Box(new Vector3(cox - 0.08f, DeckY + 4.55f, Mathf.Min(a, a + s * 0.16f)),
                            new Vector3(cox2 + 0.08f, DeckY + 4.62f, Mathf.Max(a, a + s * 0.16f)));
                        var coiz = (cox + cox2) * 0.5f;
                        // A bracket runs 0.6 out from the face above the sign, and the sign lamp
                        // hangs at its tip.
                        ptrim.Beam(new Vector3(coiz, DeckY + 4.9f, a), new Vector3(coiz, DeckY + 5f, a + s * 0.6f), 0.04f);
                        var signLamp = new Vector3(coiz, DeckY + 4.88f, a + s * 0.6f);
                        // The sign lamp goes into plamps and, with a larger size, into pMIRROR. A
                        // second mirror point at the window centre adds the lit window's glow.
                        plamps.Add(signLamp, new Color(6f, 4f, 1.8f), 0.18f);
                        pMIRROR.Add(signLamp, new Color(6f, 4f, 1.8f), 0.3f, 0f, 0f, 0, true);
                        pMIRROR.Add(new Vector3((odx + odx2) * 0.5f, DeckY + 1.8f, a + s * 0.1f), new Color(1.8f, 1.1f, 0.5f), 0.9f, 0f, 0f, 0, true);
                        // A low snow heap lies on the walkway side at the shop's left end. Its far
                        // X edge is sx0 + 0.9 when the door took the left end (only then is odx
                        // past sx0), and sx0 + 0.3 otherwise.
                        psnow.Frustum(new Vector3(sx0 - 0.4f, DeckY, Mathf.Min(a, a - s * 0.6f)),
                            new Vector3(odx - 0.1f > sx0 ? sx0 + 0.9f : sx0 + 0.3f, DeckY + 0.3f, Mathf.Max(a, a - s * 0.6f)),
                            0.4f, 0.25f);
                    }
                }
                // Two strands of string lights cross the walkway from Z -5 to 5 near X x0 + 5 and
                // x0 + 15, with 15 bulbs each.
                for (var rb = 0; rb < 2; rb++)
                    for (var v2 = 0; v2 <= 14; v2++)
                    {
                        var t2 = v2 / 14f;
                        var lz = Mathf.Lerp(-5f, 5f, t2);
                        // The sag is a half sine, 0 at both ends and 1.1 at the middle, so at t2 =
                        // 0.5 a bulb hangs at DeckY + 4.3 instead of 5.4.
                        var wave = 1.1f * Mathf.Sin(t2 * Mathf.PI);
                        // Each strand also slants 2 units in X; the first runs from x0 + 4 to x0 +
                        // 6.
                        var lx = x0 + 5f + rb * 10f + 2f * (t2 - 0.5f);
                        var lamp = new Vector3(lx, DeckY + 5.4f - wave, lz);
                        plamps.Add(lamp, new Color(7f, 4.6f, 2f), 0.16f, t2);
                        // Only the even bulbs, 8 of the 15, add a point to pMIRROR.
                        if (v2 % 2 == 0) pMIRROR.Add(lamp, new Color(7f, 4.6f, 2f), 0.25f, 0f, 0f, 0, true);
                    }
                // At the bay centre a bench stands 3.4 off the centerline on each side, with its
                // back toward the shops (s * 0.22) and snow on the seat. A small snow-capped block
                // stands at x0 + 2.5.
                float cx = x0 + 10f;
                foreach (var s in new[] { -1f, 1f })
                {
                    var lz = s * 3.4f;
                    ptrim.Box(new Vector3(cx - 1f, DeckY + 0.42f, lz - 0.25f), new Vector3(cx + 1f, DeckY + 0.48f, lz + 0.25f));
                    ptrim.Box(new Vector3(cx - 1f, DeckY + 0.48f, lz + s * 0.22f - 0.03f),
                        new Vector3(cx + 1f, DeckY + 0.95f, lz + s * 0.22f + 0.03f));
                    foreach (var t2 in new[] { -0.85f, 0.85f })
                        prails.Box(new Vector3(cx + t2 - 0.04f, DeckY, lz - 0.22f), new Vector3(cx + t2 + 0.04f, DeckY + 0.42f, lz + 0.22f));
                    psnow.Box(new Vector3(cx - 0.95f, DeckY + 0.48f, lz - 0.2f), new Vector3(cx + 0.95f, DeckY + 0.52f, lz + 0.18f));
                    ptrim.Box(new Vector3(x0 + 2.5f - 0.5f, DeckY, lz - 0.5f), new Vector3(x0 + 2.5f + 0.5f, DeckY + 0.7f, lz + 0.5f));
                    psnow.Frustum(new Vector3(x0 + 2.5f - 0.48f, DeckY + 0.7f, lz - 0.48f),
                        new Vector3(x0 + 2.5f + 0.48f, DeckY + 0.95f, lz + 0.48f), 0.5f, 0.5f);
                }
                // Two people per bay, keyed by lh = i * 2 + v2, which runs 0 to 13 along the pier
                // and is also passed to Person. The second hash arguments 61, 62 and 63 keep X, Z
                // and heading apart. With hashes in 0..1, people stand between x0 + 3 and x0 + 19
                // and within Z ±3.8, inside the walkway.
                for (var v2 = 0; v2 < 2; v2++)
                {
                    var lh = i * 2 + v2;
                    var px = x0 + 3 + 16 * FilmSets.Hash(lh, 61);
                    var pz = -3.8f + 7.6f * FilmSets.Hash(lh, 62);
                    FilmSets.Person(root, lh, new Vector3(px, DeckY, pz), 360f * FilmSets.Hash(lh, 63), 72f, false);
                }
            }
            // Only after every bay is added are the builders turned into meshes, one part per
            // material.
            FilmSets.Part(root, "sheds", pSHEDS.ToMeshUV("Pier sheds", 2.4f, 2.4f), smallMat, true);
            FilmSets.Part(root, "battens", pBATON.ToMesh("Pier battens"), smallMat, true);
            FilmSets.Part(root, "shed roofs", pROOFS.ToMesh("Pier roofs"), roofMat, true);
            FilmSets.Part(root, "shop windows", pGLASS.ToMesh("Pier windows"), window, false);
            FilmSets.Part(root, "shop trim", ptrim.ToMesh("Pier trim"), trimMat, true);
            FilmSets.Part(root, "awnings", pAWNING.ToMesh("Pier awnings"), canvasMat, true);
            FilmSets.Part(root, "deck snow", psnow.ToMesh("Pier deck snow"), snow, true);
            // The sign colours index-match the three sign builders. Each gets a glow material
            // whose second colour is 0.35 of its base.
            var psigncols = new[]
            {
                new Color(0.75f, 0.2f, 0.15f), new Color(0.15f, 0.3f, 0.5f), new Color(0.85f, 0.7f, 0.35f),
            };
            for (var t2 = 0; t2 < 3; t2++)
                FilmSets.Part(root, "sign boards " + t2, pSIGNS[t2].ToMesh("Pier signs " + t2),
                    FilmSets.Glow(glow, psigncols[t2], psigncols[t2] * 0.35f, 0.4f, 0f), false);
            // Rail lamps every 18 units (HalfWidth reused as spacing) from X 6 to 258 give 15 per
            // side, 0.6 inside each railing.
            for (float d = 6; d < Length; d += HalfWidth)
                foreach (var z in new[] { -(HalfWidth - 0.6f), HalfWidth - 0.6f })
                    plamps.Add(new Vector3(d, DeckY + 4.2f, z), new Color(8f, 5f, 2.2f), 0.4f);
            AddMirror(plamps);
            // This copy of lights lets _WaterY be set here without touching the shared material.
            // The value is root's world height, the sea plane.
            var dlamps = new Material(lights);
            dlamps.SetFloat("_WaterY", root.position.y);
            FilmSets.Part(root, "lamps", plamps.ToMesh("Pier lamps", 40f), dlamps, false);
            // Scene lights repeat the bay layout (dcx equals x0). Each bay gets two overhead
            // lights at the string-light X positions and, per side, three at dcx + 3, 9 and 15,
            // each aimed at a point on the shop front at Z ±5: 56 lamps in all.
            for (var d = 0; d < 7; d++)
            {
                float dcx = 8 + d * 25;
                FilmSets.Lamp(root, new Vector3(dcx + 5, DeckY + 4.6f, 0), new Color(1f, 0.72f, 0.42f), HalfWidth, 12f, null, 60f, false);
                FilmSets.Lamp(root, new Vector3(dcx + 15, DeckY + 4.6f, 0), new Color(1f, 0.72f, 0.42f), HalfWidth, 12f, null, 60f, false);
                foreach (var s in new[] { -1f, 1f })
                    for (var d2 = dcx + 3; d2 < dcx + 20; d2 += 6f)
                        FilmSets.Lamp(root, new Vector3(d2, DeckY + 4.9f, s * 5.9f),
                            new Color(1f, 0.78f, 0.5f), 9f, 6f, new Vector3(d2, DeckY + 3.5f, s * 5f), 80f, false);
            }
            // Unlike the lamp material, which uses sea level, the wet-deck copy sets _WaterY 0.01
            // above the boards and gets its own mirror gain, stretch and wobble.
            var dmirror = new Material(lights);
            dmirror.SetFloat("_WaterY", root.position.y + DeckY + 0.01f);
            dmirror.SetFloat("_MirrorGain", 0.08f);
            dmirror.SetFloat("_MirrorStretch", 2f);
            dmirror.SetFloat("_MirrorWobble", 0.1f);
            FilmSets.Part(root, "wet deck", pMIRROR.ToMesh("Pier wet deck", 40f), dmirror, false);

            // The hub sits WheelHub above the deck in root space, at Y 29 with the constants as
            // set.
            var west = new Vector3(WheelX, DeckY + WheelHub, 0);
            var wheelBase = new GameObject("wheel base").transform;
            wheelBase.SetParent(root, false);
            wheelBase.localPosition = west;
            // Turning 90 degrees about Y maps the wheel's local Z axle onto the pier's X axis, so
            // the ring built in local XY stands across the deck.
            wheelBase.localRotation = Quaternion.Euler(0, 90, 0);

            var wlegsM = new SolidMesh();
            foreach (var s in new[] { -3f, 3f })
            {
                // The feet sit at local Y -WheelHub, so they land on the deck.
                // The legs end at Z ±3, outside the rims at ±1.6, so the
                // turning ring clears them.
                wlegsM.Beam(new Vector3(-12, -WheelHub, s * 2.2f), new Vector3(0, 0, s), 1f);
                wlegsM.Beam(new Vector3(12, -WheelHub, s * 2.2f), new Vector3(0, 0, s), 1f);
            }
            // The axle block spans Z ±3.2, covering the tops of both leg pairs at Z ±3.
            wlegsM.Box(new Vector3(-1.2f, -1.2f, -3.2f), new Vector3(1.2f, 1.2f, 3.2f));
            FilmSets.Part(wheelBase, "wheel legs", wlegsM.ToMesh("Wheel legs"), awning, true);

            // The ring is a child of the rotated base, so LateUpdate's turn about its local Z
            // spins it about the axle.
            var ring = new GameObject("wheel").transform;
            ring.SetParent(wheelBase, false);

            var wringM = new SolidMesh();
            var wcarsM = new SolidMesh();
            var wlamps = new LightMesh();
            foreach (var s in new[] { -1.6f, 1.6f })
            {
                var rim = new System.Collections.Generic.List<Vector3>();
                // 73 points from 0 to 2π close each rim, the last repeating the first. The two
                // rims sit 1.6 either side of centre.
                for (var j = 0; j <= 72; j++)
                {
                    var t2 = j * Mathf.PI * 2 / 72;
                    rim.Add(new Vector3(Mathf.Cos(t2) * WheelR, Mathf.Sin(t2) * WheelR, s));
                }
                wringM.Tube(rim, 0.35f, 6);
            }
            // Spokes is a float, so j / Spokes below is a fraction from 0 to 35/36 rather than
            // integer zero; spokes are 10 degrees apart.
            for (var j = 0; j < Spokes; j++)
            {
                var a = j * Mathf.PI * 2 / Spokes;
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                wringM.Beam(Vector3.zero + new Vector3(0, 0, -1.6f), dir * WheelR + new Vector3(0, 0, -1.6f), 0.14f);
                wringM.Beam(Vector3.zero + new Vector3(0, 0, 1.6f), dir * WheelR + new Vector3(0, 0, 1.6f), 0.14f);
                // Each gondola is centred 0.2 outside the rim and is 2.6 deep, so it fits between
                // the two rims.
                var car = dir * (WheelR + 0.2f);
                wcarsM.Box(car - new Vector3(1.1f, 1f, 1.3f), car + new Vector3(1.1f, 1f, 1.3f));
                // 14 bulbs per spoke run from WheelR / 14 (1.5) out to the rim, 0.15 in front of
                // the +Z rim.
                for (var k = 1; k <= 14; k++)
                    wlamps.Add(dir * (WheelR * k / 14f) + new Vector3(0, 0, 1.75f), new Color(6f, 6f, 6f), 0.22f, j / Spokes, k / 14f, 3, false);
                for (var k = 0; k < 4; k++)
                {
                    // Four rim bulbs per spoke step a quarter of the 10-degree gap, 2.5 degrees
                    // apart, so 144 rim bulbs ring the wheel evenly.
                    var ang = a + k * Mathf.PI * 2 / Spokes / 4;
                    wlamps.Add(new Vector3(Mathf.Cos(ang) * WheelR, Mathf.Sin(ang) * WheelR, 1.9f), new Color(3f, 3f, 3f), 0.26f, (j + k / 4f) / Spokes, 1f, 3, false);
                }
            }
            FilmSets.Part(ring, "ring", wringM.ToMesh("Wheel ring"), awning, true);
            FilmSets.Part(ring, "gondolas", wcarsM.ToMesh("Wheel gondolas"), window, true);
            var rl = new Material(lights);
            // Unlike the other lamp materials, the wheel lights get a _WaterY far below the scene.
            rl.SetFloat("_WaterY", -1000f);
            FilmSets.Part(ring, "wheel lights", wlamps.ToMesh("Wheel lights", 40f), rl, false);
            // The mirror points are placed in root space by applying the base's offset and
            // rotation by hand. Because they are parented to root and not ring, they do not turn
            // with the wheel.
            var wMIRROR = new LightMesh();
            for (var j = 0; j < 72f; j++)
            {
                var a = j * Mathf.PI * 2 / 72f;
                wMIRROR.Add(west + Quaternion.Euler(0, 90, 0) * new Vector3(Mathf.Cos(a) * WheelR, Mathf.Sin(a) * WheelR, 1.9f), new Color(7f, 7f, 7f), 0.5f, j / 72f, 1f, 3, true);
            }
            var wm = new Material(lights);
            wm.SetFloat("_WaterY", root.position.y);
            FilmSets.Part(root, "wheel mirror", wMIRROR.ToMesh("Wheel mirror", 60f), wm, false);

            // The component is created here and handed the ring; this is the only place the wheel
            // field gets a value.
            root.gameObject.AddComponent<PierWheel>().wheel = ring;
        }

        /// <summary>
        /// Adds the rail-lamp grid again (X from 6 every HalfWidth, Z ±(HalfWidth - 0.6)) to l,
        /// through the longer Add form with the last argument true, as the mirror entries above
        /// use.
        /// </summary>
        static void AddMirror(LightMesh l)
        {
            for (float d = 6; d < Length; d += HalfWidth)
                foreach (var z in new[] { -(HalfWidth - 0.6f), HalfWidth - 0.6f })
                    l.Add(new Vector3(d, DeckY + 4.2f, z), new Color(8f, 5f, 2.2f), 0.4f, 0f, 0f, 0, true);
        }

        /// <summary>
        /// The angle is set absolutely from FilmClock.Now each frame, not accumulated, so it
        /// depends only on the clock.
        /// </summary>
        void LateUpdate()
        {
            var t = FilmClock.Now;
            // 2.4 degrees per unit of FilmClock.Now makes one full turn every 150 units.
            if (wheel) wheel.localRotation = Quaternion.Euler(0, 0, -t * 2.4f);
        }
    }

    /// <summary>The sets' shared textures and people as one serializable object; see FilmSets.Lib.</summary>
    public sealed class SetLibrary : ScriptableObject
    {
        /// <summary>
        /// Texture and normal-map pairs; in this file only wood, darkWood and darkWoodNormal are
        /// read, by the deck and shed surfaces.
        /// </summary>
        public Texture2D stone, stoneNormal, plaster, plasterNormal, wood, darkWood, darkWoodNormal,
            granite, graniteNormal;
        public GameObject[] people;
        public Texture2D[] peopleSkins;
        public Texture2D keeperTag;
        public Texture2D suvBlack;
    }
}
