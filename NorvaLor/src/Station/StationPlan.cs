using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Look;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Station
{
    // Prints the stations' own pictures and measures them, so they are judged
    // by numbers rather than by eye. Run with -stationPlan [DIR] and its own
    // -stationRecords PATH. Both stations are drawn from above at 40 px a metre
    // with a scale bar. Then stills are taken from the game camera, and each one
    // is logged with the brightness of the floor, the far wall and the riders
    // near 5 and 15 metres, and with the share of the frame that is full white.
    [DefaultExecutionOrder(130)]
    public sealed class StationPlan : MonoBehaviour
    {
        public const string Flag = "-stationPlan";
        const int Ppm = 40;

        readonly StringBuilder report = new StringBuilder();
        string dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, Flag);
            if (i < 0) return;
            // Set only when the flag is present, so a normal start is left alone.
            RunManager.StartHeld = true;

            GameObject go = new GameObject("StationPlan");
            StationPlan p = go.AddComponent<StationPlan>();
            // The next argument is the output folder unless it is another flag. Otherwise the
            // pictures go to "stationplan" under the persistent data path.
            p.dir = i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal)
                ? args[i + 1]
                : Path.Combine(Application.persistentDataPath, "stationplan");
        }

        void Log(string line)
        {
            Debug.Log("[StationPlan] " + line);
            report.AppendLine(line);
        }

        void Start() { StartCoroutine(Run()); }

        IEnumerator Run()
        {
            Directory.CreateDirectory(dir);

            // Only with its own records file, never the player's.
            string[] rr = Environment.GetCommandLineArgs();
            int rKeep = Array.IndexOf(rr, "-stationRecords");
            // A records path that starts with "-" is taken as a missing value. Finish still writes
            // plan.txt, so the refusal is on record before quitting.
            if (rKeep < 0 || rKeep + 1 >= rr.Length || rr[rKeep + 1].StartsWith("-", StringComparison.Ordinal))
            {
                Log("FAIL refused: -stationPlan needs its own -stationRecords PATH (never the player's records)");
                Finish();
                yield break;
            }
            // Made absolute here, so a relative path is resolved against the working directory
            // once and not later.
            StationRecords.UsePath(Path.GetFullPath(rr[rKeep + 1]));

            // Twenty frames pass before the two station roots are read.
            for (int i = 0; i < 20; i++) yield return null;

            StationRoot civic = StationRoot.CivicRoot;
            StationRoot today = StationRoot.TodayRoot;
            if (civic == null || today == null)
            {
                Log($"FAIL both stations are needed (today {(today != null)}, grey {(civic != null)})");
                Finish();
                yield break;
            }

            var end = new WaitForEndOfFrame();

            GameObject go = new GameObject("Plan Camera");
            Camera cam = go.AddComponent<Camera>();
            // Disabled, so it only draws when a capture asks for it and never competes with the
            // game camera.
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.043f, 0.043f, 0.047f);

            // The plan is drawn in flat, even light with no fog, so a shadow
            // cannot read as a hole in the floor.
            bool cOn = civic.interior.activeSelf;
            bool tOn = today.interior.activeSelf;
            // Both interiors are forced on for the plan. Their earlier states, the lighting, fog
            // and sun are kept to be put back afterwards.
            civic.interior.SetActive(true);
            today.interior.SetActive(true);
            var amb = RenderSettings.ambientMode;
            var ambC = RenderSettings.ambientLight;
            bool fog = RenderSettings.fog;
            float sun = civic.sun != null ? civic.sun.intensity : 0f;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.56f);
            RenderSettings.fog = false;
            // The sun and both trains are off for the plan.
            if (civic.sun != null) civic.sun.intensity = 0f;
            if (civic.train != null) civic.train.gameObject.SetActive(false);
            if (today.train != null) today.train.gameObject.SetActive(false);
            // One frame and its end, so the changed lights and hidden trains are in place before
            // the first orthographic render.
            yield return null;
            yield return end;

            // Measured where the builder left it.
            StationLayout civicLayout = civic.layout ?? StationLayout.Civic();
            StationLayout todayLayout = today.layout ?? StationLayout.Today();

            // One orthographic picture over each station, looking down, with x
            // up the page and z across it, with a scale bar, because a picture
            // with nothing to measure from says nothing about size.
            Texture2D civicPlan = Ortho(cam, civic, -10f, 14f, -34f, 34f);
            Texture2D todayPlan = Ortho(cam, today, -5f, 9f, -6.5f, 6.5f);

            int W = civicPlan.width;
            int civicH = civicPlan.height;
            int todayH = todayPlan.height;
            int top = 150;
            int gap = 170;
            int key = 170;
            // 150 rows of title, 960 for the grey station, a 170-row gap, 560 for today's and a
            // 170-row key make 2010 rows.
            int total = top + civicH + gap + todayH + key;
            var whole = new Texture2D(W, total, TextureFormat.RGB24, false);
            var grey = new Color32(11, 11, 12, 255);
            var fill = new Color32[W * total];
            for (int i = 0; i < fill.Length; i++) fill[i] = grey;
            whole.SetPixels32(fill);

            // The grey plan's bottom goes at row 900, leaving the top 150 rows for its title.
            // Texture rows count from the bottom.
            int civicRow = total - top - civicH;
            // Every wall position below is worked out from the shared
            // metre-to-pixel rule, not typed in again, so what is drawn onto
            // the plan and what it says about those same walls cannot come
            // apart. x runs up the picture, so the largest x is at the top.
            int Row(float localX, int baseRow, int height, float x0, float x1) =>
                baseRow + Mathf.RoundToInt((x1 - localX) * Ppm);
            // z = -34 is column 0 and z = 0 is column 1360.
            int Col(float localZ, float z0) => Mathf.RoundToInt((localZ - z0) * Ppm);
            Blit(whole, civicPlan, 0, civicRow);
            float todayZ0 = todayLayout.z0 - 0.5f;
            // Today's picture goes in the column where todayZ0 falls on the grey plan's z scale,
            // so both share one horizontal ruler.
            int todayCol = Mathf.RoundToInt((todayZ0 - -34f) * Ppm);
            Blit(whole, todayPlan, todayCol, key);
            var red = new Color32(255, 255, 255, 255);
            var gold = new Color32(255, 229, 0, 255);
            Text(whole, $"GOUGH ST. (NEW STATION): {civicLayout.Width.ToString("0")} X {civicLayout.Length.ToString("0")} M PLATFORM, CEILING {civicLayout.ceiling.ToString("0.0", CultureInfo.InvariantCulture)} M, SEEN FROM ABOVE", Ppm, total - 50, 6, red);
            Text(whole, $"TODAY: GOUGH ST. {todayLayout.Width.ToString("0")} X {todayLayout.Length.ToString("0")} M, THE SAME SCALE", todayCol, key + todayH + 30 + 42, 5, red);

            // The back wall and the platform edge, drawn from their own rows.
            int backRow = Row(civicLayout.backX, civicRow, civicH, -10f, 14f);
            int edgeRow = Row(civicLayout.edgeX, civicRow, civicH, -10f, 14f);
            int startCol = Col(civicLayout.z0, -34f);
            int endCol = Col(civicLayout.z1, -34f);

            // The walls, measured from the box.
            HLine(whole, startCol, endCol, backRow + 24, 3, red);
            VLine(whole, startCol, backRow + 14, backRow + 34, 3, red);
            VLine(whole, endCol, backRow + 14, backRow + 34, 3, red);
            Text(whole, civicLayout.Length.ToString("0") + " M", (startCol + endCol) / 2 - 60, backRow + 70, 5, red);

            HLine(whole, startCol, endCol, backRow, 2, red);
            HLine(whole, startCol, endCol, edgeRow, 2, gold);
            VLine(whole, startCol, edgeRow, backRow, 2, red);
            VLine(whole, endCol, edgeRow, backRow, 2, red);
            // Kept at least 4 px in, so the label stays on the picture when the platform starts
            // near the left edge.
            Text(whole, civicLayout.Width.ToString("0") + " M", Mathf.Max(4, startCol - 150), (backRow + edgeRow) / 2 + 14, 5, red);
            Text(whole, "TRACK", startCol + 30, edgeRow - 60, 4, red);

            // The spine and the column line, labelled where they stand.
            Text(whole, "SPINE 6 M", Col(-26f, -34f), Row(-2f, civicRow, civicH, -10f, 14f) + 14, 4, red);
            Text(whole, "COLUMNS", Col(-27.7f, -34f), Row(civicLayout.columnX, civicRow, civicH, -10f, 14f) + Ppm, 3, red);

            // Today's: its back wall, platform edge and ends, with each area's
            // label at its centre.
            int todayX = key;
            // Same rule as Row, with 9 being the top x of today's orthographic picture.
            int tBack = todayX + Mathf.RoundToInt((9f - todayLayout.backX) * Ppm);
            int tEdge = todayX + Mathf.RoundToInt((9f - todayLayout.edgeX) * Ppm);
            int tS = todayCol + Mathf.RoundToInt((todayLayout.z0 - todayZ0) * Ppm);
            int tE = todayCol + Mathf.RoundToInt((todayLayout.z1 - todayZ0) * Ppm);
            HLine(whole, tS, tE, tBack, 2, red);
            HLine(whole, tS, tE, tEdge, 2, gold);
            VLine(whole, tS, tEdge, tBack, 2, red);
            VLine(whole, tE, tEdge, tBack, 2, red);
            foreach (StationLayout.Area a in todayLayout.areas)
                Text(whole, a.label, todayCol + Mathf.RoundToInt((a.centre.z - todayZ0) * Ppm) - a.label.Length * 9, todayX + Mathf.RoundToInt((9f - a.centre.x) * Ppm) + 10, 3, gold);
            {
                // The bar starts 440 px from the right edge, at column 2280, and its base row is
                // 70.
                int bx = W - Ppm - 400;
                int bw = 70;
                for (int j = 0; j < 10; j++)
                    for (int i2 = 0; i2 < 14; i2++)
                        HLine(whole, bx + j * Ppm, bx + (j + 1) * Ppm - 1, bw + i2, 1, j % 2 == 0 ? red : new Color32(90, 90, 95, 255));
                Text(whole, "0", bx - 8, bw + 60, 4, red);
                // 200 px is the 5 m mark, and 8 px back roughly centres the digit.
                Text(whole, "5", bx + 200 - 8, bw + 60, 4, red);
                Text(whole, "10 M", bx + 400 - 30, bw + 60, 4, red);
                Text(whole, "40 PX: 1 M", bx, bw - 20, 3, red);
            }

            whole.Apply(false);
            File.WriteAllBytes(Path.Combine(dir, "plan.jpg"), whole.EncodeToJPG(92));

            Log($"plan.jpg {W} x {total} (40 px a metre; the grey station {civicLayout.Width.ToString()} x {civicLayout.Length} m, today's {todayLayout.Width.ToString()} x {todayLayout.Length} m)");

            // The plan lighting is undone before the stills, so they show the game's own light.
            RenderSettings.ambientMode = amb;
            RenderSettings.ambientLight = ambC;
            RenderSettings.fog = fog;
            if (civic.sun != null) civic.sun.intensity = sun;
            civic.interior.SetActive(cOn);
            today.interior.SetActive(tOn);

            // The stills, from the game camera in whichever station is shown,
            // with the train set to 20 s and a few frames to settle.
            StationRoot st = StationRoot.Instance;
            StationLook.Enter();
            StationLook.TrainAt(20f);
            for (int i = 0; i < 30; i++) yield return null;
            Camera game = Camera.main;
            if (game == null)
            {
                Log("FAIL no game camera for the stills");
                Finish();
                yield break;
            }

            var cap = new OffscreenCapture(1512, 982);
            StationLayout l = st.layout ?? StationLayout.Today();
            Vector3 o = st.transform.position;
            // Named views, so a later pass can take the same picture again:
            // down the platform from each end, the arrival point, and each area.
            var framings = new[]
            {
                ("sightline", new Vector3(-1.5f, 1.65f, l.z0 + 1f), new Vector3(0.5f, 1.4f, l.z1), 55f),
                ("sightline-back", new Vector3(-1.5f, 1.65f, l.z1 - 1f), new Vector3(0.5f, 1.4f, l.z0), 55f)
            };
            foreach (var (name, eye, aim, fov) in framings)
                yield return Still(cap, game, name, o + eye, o + aim, fov, end);

            if (l.spawns.Length > 0)
            {
                StationLayout.Spot s = l.spawns[0];
                Vector3 fwd = Quaternion.Euler(0f, s.yaw, 0f) * Vector3.forward;
                // Taken only when the layout has a spawn. The eye is raised and set back from it,
                // and aims 6 m ahead along its yaw, 1.1 m up.
                yield return Still(cap, game, "eye-arrival", o + s.at + new Vector3(0.8f, 1.95f, -2.5f), o + s.at + fwd * 6f + Vector3.up * 1.1f, 55f, end);
            }


            foreach (StationLayout.Area a in l.areas)
            {
                Vector3 hub = a.centre + Vector3.up * 1.2f;
                Vector3 at = a.id == "board"
                    ? new Vector3(hub.x + 1.5f, 1.65f, hub.z - 6.5f)
                    : a.id == "boarding"
                        ? new Vector3(hub.x - 6.5f, 1.65f, hub.z - 4f)
                        : a.id == "portal"
                        ? new Vector3(hub.x + 2f, 1.65f, hub.z - 9f)
                        : a.id == "stair"
                            ? new Vector3(hub.x + 5.5f, 1.65f, hub.z + 9f)
                            : new Vector3(hub.x + 6.5f, 1.65f, hub.z - 3f);
                Vector3 aim = a.id == "board" ? new Vector3(hub.x, 2.6f, hub.z) : hub;
                yield return Still(cap, game, "still-" + a.id, o + at, o + aim, 55f, end);
            }

            if (l.id == "civic")
            {
                var more = new[]
                {
                    ("still-earthguy", new Vector3(-0.6f, 1.6f, 8.2f), new Vector3(-2f, 2.1f, 14f), 50f),
                    ("still-bust", new Vector3(0.2f, 1.6f, -2.6f), new Vector3(3f, 1.5f, 0f), 50f),
                    ("still-marble", new Vector3(-1.5f, 1.6f, -16.5f), new Vector3(-4.5f, 1.5f, -25f), 55f),
                    ("still-train", new Vector3(5.6f, 1.65f, 4f), new Vector3(9.8f, 1.6f, 15f), 55f),
                    ("still-stairfoot", new Vector3(-3.2f, 1.7f, -4.5f), new Vector3(-7.4f, 0.8f, -10.5f), 60f),
                    ("still-above", new Vector3(6.8f, 3.3f, -29.2f), new Vector3(-1.5f, 0.4f, 0f), 72f)
                };
                foreach (var (name, eye, aim, fov) in more)
                {
                    bool trainShot = name == "still-train" && st.train != null;
                    if (trainShot)
                    {
                        // The first moment on StationClock where the train
                        // stands still at the platform, found by sampling in
                        // steps of 0.25 s and held through the override.
                        float found = -1f;
                        for (float wall = 0f; wall < 40f; wall += 0.25f)
                        {
                            bool running = StationClock.Train(wall, out float x, out float y, out _);
                            if (running && Mathf.Abs(x) < 0.01f && y > 0.99f)
                            {
                                found = wall;
                                break;
                            }
                        }

                        // When no stop is found in 40 s, the still is taken at time 0 instead.
                        st.trainTimeOverride = found >= 0f ? found : 0f;
                        // Six frames for the held time to reach the train before the picture.
                        for (int w = 0; w < 6; w++) yield return null;
                    }

                    yield return Still(cap, game, name, o + eye, o + aim, fov, end);
                    // Set back to -1 so the later stills do not keep the held time.
                    if (trainShot) st.trainTimeOverride = -1f;
                }

                // The between-runs picture, which Train has to be asked about
                // on purpose.
                if (st.train != null)
                {
                    float idle = -1f;
                    for (float w2 = 0f; w2 < 40f; w2 += 0.25f)
                    {
                        if (!StationClock.Train(w2, out _, out _, out _))
                        {
                            idle = w2;
                            break;
                        }
                    }

                    // With no idle moment in the first 40 s, the track still is skipped.
                    if (idle >= 0f)
                    {
                        st.trainTimeOverride = idle;
                        for (int w2 = 0; w2 < 6; w2++) yield return null;
                        yield return Still(cap, game, "still-track", o + new Vector3(7.4f, 1.7f, -4f), o + new Vector3(11.5f, -0.6f, 12f), 60f, end);
                        st.trainTimeOverride = -1f;
                    }
                }
            }

            cap.Dispose();
            StationLook.Leave();
            Finish();
        }

        // One still from the game camera: saved as a JPEG, logged with where
        // it was taken from, and measured.
        IEnumerator Still(OffscreenCapture cap, Camera cam, string name,
            Vector3 eye, Vector3 aim, float fov, WaitForEndOfFrame end)
        {
            // Restored after, so the later stills keep the camera they had.
            Vector3 keepP = cam.transform.position;
            Quaternion keepR = cam.transform.rotation;
            float keepF = cam.fieldOfView;
            // Measure is given this same eye, rotation and fov rather than reading the camera
            // back, so the numbers describe the pose that was asked for.
            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
            cam.fieldOfView = fov;
            yield return null;
            yield return end;
            // Set again once the frame has been drawn, right before the capture.
            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
            cam.fieldOfView = fov;
            Texture2D tex = cap.Render(cam, false);
            File.WriteAllBytes(Path.Combine(dir, name + ".jpg"), tex.EncodeToJPG(92));
            Log(name + ".jpg from " + eye.ToString("F2") + " toward " + aim.ToString("F2"));
            Log(Measure(name, tex, eye, Quaternion.LookRotation(aim - eye, Vector3.up), fov, StationRoot.Instance));
            // Put back after every still, so each one starts from the game's own camera.
            cam.transform.SetPositionAndRotation(keepP, keepR);
            cam.fieldOfView = keepF;
        }

        // An orthographic picture looking down from a little above the station
        // over its platform, baked in its own colours. Its pixel at (px, py)
        // is floor point (x0 + py/40, z0 + px/40), so what is drawn on it in
        // metres is where it is.
        static Texture2D Ortho(Camera cam, StationRoot st, float x0, float x1, float z0, float z1)
        {
            // The picture size follows from the metres at 40 px each. The grey station's -34..34
            // by -10..14 is 2720 x 960 px, and today's -6.5..6.5 by -5..9 is 520 x 560.
            int W = Mathf.RoundToInt((z1 - z0) * 40f);
            int H = Mathf.RoundToInt((x1 - x0) * 40f);
            Vector3 o = st.transform.position;
            cam.orthographic = true;
            // Half the x span, so the vertical extent matches H at 40 px a metre. The aspect W/H
            // then gives the z span.
            cam.orthographicSize = (x1 - x0) * 0.5f;
            cam.nearClipPlane = 0.02f;
            // The camera sits 3.25 m above the station origin, so it sees down to 8.75 m below it.
            cam.farClipPlane = 12f;
            // x goes up and z across the page (z is horizontal on the picture).
            cam.transform.SetPositionAndRotation(
                o + new Vector3((x0 + x1) * 0.5f, 3.25f, (z0 + z1) * 0.5f),
                Quaternion.LookRotation(Vector3.down, Vector3.left));
            var shot = new OffscreenCapture(W, H);
            Texture2D raw = shot.Render(cam, false);
            var plan = new Texture2D(W, H, TextureFormat.RGB24, false);
            plan.SetPixels32(raw.GetPixels32());
            plan.Apply(false);
            shot.Dispose();
            return plan;
        }

        static void Blit(Texture2D into, Texture2D from, int x, int y)
        {
            Color32[] p = from.GetPixels32();
            // Clipped only at the right and top of the destination.
            int w = Mathf.Min(from.width, into.width - x);
            int h = Mathf.Min(from.height, into.height - y);
            if (w <= 0 || h <= 0) return;
            var row = new Color32[w];
            for (int i = 0; i < h; i++)
            {
                Array.Copy(p, i * from.width, row, 0, w);
                // y is measured from the bottom.
                into.SetPixels32(x, y + i, w, 1, row);
            }
        }

        static void HLine(Texture2D t, int x0, int x1, int y, int thick, Color32 c)
        {
            // The ends may come in either order. Both are drawn, the thickness grows upward, and
            // pixels off the texture are skipped.
            if (x1 < x0)
            {
                int s = x0;
                x0 = x1;
                x1 = s;
            }
            for (int j = y; j < y + thick; j++)
                for (int i = x0; i <= x1; i++)
                    if (i >= 0 && i < t.width && j >= 0 && j < t.height) t.SetPixel(i, j, c);
        }

        static void VLine(Texture2D t, int x, int y0, int y1, int thick, Color32 c)
        {
            // Same as HLine, with the thickness growing to the right.
            if (y1 < y0)
            {
                int s = y0;
                y0 = y1;
                y1 = s;
            }
            for (int i = x; i < x + thick; i++)
                for (int j = y0; j <= y1; j++)
                    if (i >= 0 && i < t.width && j >= 0 && j < t.height) t.SetPixel(i, j, c);
        }

        // The build's own signage font, drawn into the picture at x, y of the
        // top of the text in texture rows with the bottom at 0.
        static void Text(Texture2D t, string s, int x, int yTop, int scale, Color32 c)
        {
            int pen = x;
            foreach (char raw in s.ToUpperInvariant())
            {
                for (int r = 0; r < 7; r++)
                    for (int col = 0; col < 5; col++)
                        if (StationBoard.GlyphDot(raw, col, r))
                            for (int dy = 0; dy < scale; dy++)
                                for (int dx = 0; dx < scale; dx++)
                                {
                                    int px = pen + col * scale + dx;
                                    // Glyph rows go downward from yTop, so a line is 7 * scale px
                                    // tall: 42 px at scale 6.
                                    int py = yTop - r * scale - dy;
                                    if (px >= 0 && px < t.width && py >= 0 && py < t.height)
                                        t.SetPixel(px, py, c);
                                }
                // Five dot columns plus one of space per character.
                pen += 6 * scale;
            }
        }

        static string Measure(string name, Texture2D t, Vector3 eye, Quaternion rot, float fov, StationRoot st)
        {
            float Median(System.Collections.Generic.List<float> v)
            {
                // -1 marks "nothing measured" in the report. The list is sorted in place, and an
                // even count gives the upper of the two middle values.
                if (v.Count == 0) return -1f;
                v.Sort();
                return v[v.Count / 2];
            }

            if (st == null) return "MEASURE " + name + " no station";
            int W = t.width;
            int H = t.height;
            Color32[] px = t.GetPixels32();
            float tanY = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            // fov is the vertical angle, so the horizontal tangent follows from the aspect. At
            // 1512 x 982 that is tanY * 1.54.
            float tanX = tanY * W / H;
            StationLayout l = st.layout ?? StationLayout.Today();
            Vector3 o = st.transform.position;

            // Where every character is, on the picture, its height in pixels,
            // and whether it is standing clear or with a solid in front of it.
            var boxes = new System.Collections.Generic.List<(Rect b, float d, string who, bool clear, Vector3 head)>();

            // These read the frame the recorder just wrote, so a measurement
            // says what is actually in the file.
            float Luma(int x, int y)
            {
                Color32 c = px[y * W + x];
                // Relative luminance with the Rec. 709 weights. The index assumes row 0 at the
                // bottom, as Unity's pixel arrays are.
                return (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
            }

            Vector3 Dir(float x, float y)
            {
                // Pixel centres (+0.5) map to -1..1 and are scaled by the half-angle tangents.
                // This must stay the exact inverse of Screen, or the rider boxes and the sampled
                // rays stop lining up.
                return (rot * new Vector3(
                    (2f * (x + 0.5f) / W - 1f) * tanX,
                    (2f * (y + 0.5f) / H - 1f) * tanY, 1f)).normalized;
            }

            Vector2? Screen(Vector3 p)
            {
                Vector3 v = Quaternion.Inverse(rot) * (p - eye);
                // Points behind the eye or within 0.1 m of it have no screen position.
                if (v.z < 0.1f) return null;
                return new Vector2((v.x / v.z / tanX * 0.5f + 0.5f) * W, (v.y / v.z / tanY * 0.5f + 0.5f) * H);
            }

            float SolidHit(Ray r)
            {
                float got = float.PositiveInfinity;
                foreach (Bounds b in st.solids)
                {
                    float d;
                    if (b.IntersectRay(r, out d) && d < got) got = d;
                }

                return got;
            }

            bool InRider(int x, int y)
            {
                foreach (var (b, _, _, _, _) in boxes)
                    if (b.Contains(new Vector2(x, y))) return true;
                return false;
            }

            foreach (StationCrowdMember m in st.crowd)
            {
                if (m.body == null) continue;
                Renderer[] rs = m.body.GetComponentsInChildren<Renderer>();
                if (rs.Length == 0) continue;
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                float x0 = float.MaxValue;
                float y0 = float.MaxValue;
                float x1 = float.MinValue;
                float y1 = float.MinValue;
                bool onAll = true;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    Vector2? sp = Screen(corner);
                    // A rider with any corner of his bounds off that range is left out, rather
                    // than given a box that is only partly projected.
                    if (sp == null) { onAll = false; break; }
                    x0 = Mathf.Min(x0, sp.Value.x);
                    x1 = Mathf.Max(x1, sp.Value.x);
                    y0 = Mathf.Min(y0, sp.Value.y);
                    y1 = Mathf.Max(y1, sp.Value.y);
                }
                if (!onAll) continue;
                // Clear or not is judged at the height of his chest.
                Vector3 chest = new Vector3(b.center.x, b.min.y + b.size.y * 0.65f, b.center.z);
                float range = Vector3.Distance(eye, chest);
                // A solid ending up to 0.3 m short of the chest still counts as clear. SolidHit
                // returns infinity when nothing is hit, so no solids means clear.
                bool clear = SolidHit(new Ray(eye, chest - eye)) > range - 0.3f;
                boxes.Add((Rect.MinMaxRect(x0, y0, x1, y1), range, m.name, clear, chest));
            }

            var clearWhite = new System.Collections.Generic.List<float>();
            var wall = new System.Collections.Generic.Dictionary<string, (System.Collections.Generic.List<float> luma, float dist)>();
            int white = 0;
            int n = 0;
            // Every third pixel in each direction is sampled, about a ninth of the frame. At 1512
            // x 982 that is 504 x 328 = 165,312 samples, and n counts them.
            for (int y = 0; y < H; y += 3)
            {
                for (int x = 0; x < W; x += 3)
                {
                    n++;
                    float L = Luma(x, y);
                    // Full white is counted before riders are skipped, so the share covers the
                    // whole frame.
                    if (L > 0.98f) white++;
                    // A pixel over a rider's box belongs to the rider, not to
                    // a wall or the floor.
                    if (InRider(x, y)) continue;
                    Ray r = new Ray(eye, Dir(x, y));
                    float shut = SolidHit(r);
                    // The floor first, where no solid stands in front of it.
                    if (r.direction.y < -0.0001f)
                    {
                        float dist = (st.floorY - eye.y) / r.direction.y;
                        Vector3 lo = r.GetPoint(dist) - o;
                        // Floor only inside the platform rectangle and nearer than any solid on
                        // the same ray. Anything else falls through to the walls.
                        if (lo.x > l.backX && lo.x < l.edgeX && lo.z > l.z0 && lo.z < l.z1 && dist < shut)
                        {
                            clearWhite.Add(L);
                            continue;
                        }
                    }

                    // Otherwise whichever of the walls this ray reaches.
                    string wid = null;
                    float wd = float.PositiveInfinity;
                    void Try(string id, float d)
                    {
                        // Only the nearest positive hit is kept, so a later Try can replace an
                        // earlier one but never with a farther wall.
                        if (d <= 0f || d >= wd) return;
                        Vector3 h = r.GetPoint(d) - o;
                        // Walls count from 1.2 m below the floor up to the underside of the beams.
                        // End walls also only count between the back wall and the edge, and above
                        // local y 0.
                        if (h.y < st.floorY - o.y - 1.2f || h.y > l.ceiling - l.beamDepth) return;
                        if (id.StartsWith("end", StringComparison.Ordinal) &&
                            (h.x < l.backX || h.x > l.edgeX || h.y < 0f))
                            return;
                        wid = id;
                        wd = d;
                    }

                    if (Mathf.Abs(r.direction.x) > 0.0001f)
                    {
                        Try("back wall", (o.x + l.backX - eye.x) / r.direction.x);
                        Try("wall across the track", (o.x + l.farX - eye.x) / r.direction.x);
                    }

                    if (Mathf.Abs(r.direction.z) > 0.0001f)
                    {
                        Try("end wall z0", (o.z + l.z0 - eye.z) / r.direction.z);
                        Try("end wall z1", (o.z + l.z1 - eye.z) / r.direction.z);
                    }

                    // A wall hidden behind a solid is not sampled.
                    if (wid == null || wd > shut) continue;
                    if (!wall.TryGetValue(wid, out var e)) e = (new System.Collections.Generic.List<float>(), 0f);
                    e.luma.Add(L);
                    e.dist += wd;
                    // The entry is a value tuple, so e is a copy; its list is shared, but the
                    // added distance only sticks once the tuple is written back here.
                    wall[wid] = e;
                }
            }

            // The far wall is the farthest end wall that fills enough of the
            // frame, and failing that the farthest wall of any kind.
            string target = "none";
            float far = -1f;
            System.Collections.Generic.List<float> back = null;
            foreach (var kv in wall)
            {
                if (!kv.Key.StartsWith("end", StringComparison.Ordinal)) continue;
                // An end wall must fill at least 0.2% of the samples to count, about 331 of
                // 165,312. Any other wall needs 1%, about 1,653.
                if (kv.Value.luma.Count < n * 0.002f) continue;
                float d = kv.Value.dist / kv.Value.luma.Count;
                // The largest mean distance wins. far stays -1 and back stays null when nothing
                // qualifies, which the report prints as "-".
                if (d <= far)
                    continue;
                far = d;
                target = kv.Key;
                back = kv.Value.luma;
            }

            if (back == null)
                foreach (var kv in wall)
                {
                    if (kv.Value.luma.Count < n * 0.01f) continue;
                    float d = kv.Value.dist / kv.Value.luma.Count;
                    if (d <= far)
                        continue;
                    far = d;
                    target = kv.Key;
                    back = kv.Value.luma;
                }

            var s = new StringBuilder($"MEASURE {name}: floor {Median(clearWhite).ToString("0.000", CultureInfo.InvariantCulture)} ({clearWhite.Count} px)");
            s.Append($"; far wall ({target}, {far.ToString("0.0", CultureInfo.InvariantCulture)} m) {(back == null ? "-" : Median(back).ToString("0.000", CultureInfo.InvariantCulture) + " (" + back.Count + " px)")}");
            foreach (float want in new[] { 5f, 15f })
            {
                int best = -1;
                float bd = float.MaxValue;
                for (int i = 0; i < boxes.Count; i++)
                {
                    var (b, d, _, clear, _) = boxes[i];
                    // The rider must be clear and his whole box inside the frame, so the jacket
                    // and head bands are never cut off.
                    if (!clear || b.xMin < 0 || b.xMax > W || b.yMin < 0 || b.yMax > H) continue;
                    float dd = Mathf.Abs(d - want);
                    // Only riders within 40% of the wanted distance are taken, so 3 to 7 m for 5
                    // and 9 to 21 m for 15. Of those, the nearest to it wins.
                    if (dd < bd && dd < want * 0.4f)
                    {
                        bd = dd;
                        best = i;
                    }
                }

                if (best < 0)
                {
                    s.Append($"; rider ~{want} m: none on the picture");
                    continue;
                }
                Rect box = boxes[best].b;
                var jacket = new System.Collections.Generic.List<float>();
                var head = new System.Collections.Generic.List<float>();
                for (int y = Mathf.Max(0, (int)box.yMin); y < Mathf.Min(H, (int)box.yMax); y++)
                for (int x = Mathf.Max(0, (int)box.xMin); x < Mathf.Min(W, (int)box.xMax); x++)
                {
                    float fx = (x - box.xMin) / box.width;
                    float fy = (y - box.yMin) / box.height;
                    // Screen y grows upward, so fy runs from the feet. The jacket band is 45 to
                    // 70% up and the middle 40% across; the head band is 82 to 95% up.
                    if (fx > 0.3f && fx < 0.7f && fy > 0.45f && fy < 0.7f)
                        jacket.Add(Luma(x, y));
                    else if (fx > 0.35f && fx < 0.65f && fy > 0.82f && fy < 0.95f)
                        head.Add(Luma(x, y));
                }

                s.Append($"; rider ~{want} m: {boxes[best].who} at {boxes[best].d.ToString("0.0", CultureInfo.InvariantCulture)} m, {box.height.ToString("0")} px tall, jacket {Median(jacket).ToString("0.000", CultureInfo.InvariantCulture)}, head {Median(head).ToString("0.000", CultureInfo.InvariantCulture)}");
            }

            // Max(1, n) keeps an empty frame from dividing by zero.
            s.Append($"; full white {(100f * white / Mathf.Max(1, n)).ToString("0.0", CultureInfo.InvariantCulture)} %");
            return s.ToString();
        }

        void Finish()
        {
            // Every line logged so far ends up in plan.txt, failures included, and the program
            // then quits with exit code 0.
            File.WriteAllText(Path.Combine(dir, "plan.txt"), report.ToString());
            Debug.Log("[StationPlan] done (" + dir + ")");
            Application.Quit(0);
        }
    }
}
