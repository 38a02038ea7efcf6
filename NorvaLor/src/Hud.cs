/*
 * Draws the game's immediate-mode overlay each OnGUI pass from the RunManager, RiderController and
 * TrickTracker it is wired to, laying everything out on a virtual canvas 1080 units tall that is
 * scaled to the real screen height. Start subscribes a TrickCallout to the scorer's events, and
 * DrawCallout reads its fade state back every pass, so the callout runs off events and unscaled
 * time. When RiveHudUp is set, only the debug line is drawn. Otherwise elements are drawn in a
 * fixed order, so later screens such as bail, pause and results paint over the banner, score and
 * meters.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor
{
    /// <summary>The immediate-mode HUD: objective banner and timer, score, trick callout, push meter, hints, and
    /// the bail, pause and results screens. While the Rive HUD is up it draws only its debug line.
    /// </summary>
    public class Hud : MonoBehaviour
    {
        /// <summary>
        /// Scene references; OnGUI draws nothing until all three are assigned.
        /// </summary>
        public RunManager run;
        public RiderController rider;
        public TrickTracker tracker;

        private const string Hint = "R / Create: restart     Esc / Options: pause     Tab: controls";
        /// <summary>
        /// Shown in place of Hint whenever TuningPanel.Available is true.
        /// </summary>
        private const string HintWithTuning = "R / Create: restart     Esc / Options: pause     Tab: controls     F5: tuning";

        /// <summary>True while the Rive HUD is drawing; this HUD then draws nothing but its debug line.</summary>
        public static bool RiveHudUp { get; set; }

        /// <summary>
        /// Palette: Yellow for headings, debug text and menu focus, Red for the low timer and
        /// failure text, Dim as a translucent white for secondary text, Accent for callout points
        /// and tags.
        /// </summary>
        private static readonly Color Yellow = new Color(1f, 0.84f, 0.12f);
        private static readonly Color Green = new Color(0.45f, 1f, 0.45f);
        private static readonly Color Red = new Color(1f, 0.38f, 0.32f);
        private static readonly Color Dim = new Color(1f, 1f, 1f, 0.65f);
        private static readonly Color Accent = new Color(1f, 0.8f, 0.26f);

        // The trick callout near the bottom of the screen: a banked trick names itself as it lands, the
        // provisional trick names itself while it is still in progress, and the result of a chain — banked or
        // lost — is its own line. One at a time, per TrickCallout.
        private int saidUp = -1;
        /// <summary>
        /// Holds the latest trick or chain result and its fade timing; written only by the Start
        /// handlers and read by DrawCallout.
        /// </summary>
        private readonly TrickCallout callout = new TrickCallout();
        /// <summary>
        /// The alpha here is the panel's full opacity; DrawCallout scales it by the trick fade when
        /// no chain is live.
        /// </summary>
        private static readonly Color CalloutPanel = new Color(0.05f, 0.07f, 0.1f, 0.78f);

        public Hud()
        {
        }

        private void Start()
        {
            // The whole point: the callout reacts to the event, not to polling the scorer every frame.
            tracker.Scorer.PointsBanked += p => callout.OnBanked(p, Time.unscaledTime);
            tracker.Scorer.PointsLost += p => callout.OnLost(p, Time.unscaledTime);
            // A positive linkBonus turns on the "+ LINK" tag, and a positive spotBonus turns on
            // the "NEW SPOT" tag.
            tracker.Scorer.TrickAdded += (e, pts) =>
                callout.OnTrick(e.label, pts, e.linkBonus > 0, Time.unscaledTime, e.spot, e.spotBonus > 0);
        }

        /// <summary>
        /// All of these stay null until the first OnGUI pass calls Init.
        /// </summary>
        private GUIStyle huge, big, med, small, right, rightBig, rightMed, center, centerBig;
        private Texture2D white;
        private GUIStyle calloutName, calloutSpot, calloutPoints, calloutTag, calloutChain, calloutPending;

        /// <summary>
        /// Built lazily because GUI.skin can only be read from inside OnGUI; huge is the guard, so
        /// the whole set is created once and together.
        /// </summary>
        private void Init()
        {
            if (huge != null) return;
            // Each style copies the skin's label style with rich text on and wrapping off; its
            // white text colour is replaced on every draw by Text.
            GUIStyle Make(int size, FontStyle fs, TextAnchor a)
            {
                return new GUIStyle(GUI.skin.label)
                {
                    fontSize = size, fontStyle = fs, alignment = a, richText = true, wordWrap = false,
                    normal = { textColor = Color.white }
                };
            }
            // A single white texture, tinted through GUI.color in Box or through the colour
            // argument in Rounded.
            white = Texture2D.whiteTexture;
            huge = Make(64, FontStyle.BoldAndItalic, TextAnchor.MiddleCenter);
            big = Make(40, FontStyle.Bold, TextAnchor.UpperLeft);
            med = Make(26, FontStyle.Bold, TextAnchor.UpperLeft);
            small = Make(20, FontStyle.Normal, TextAnchor.UpperLeft);
            right = Make(22, FontStyle.Bold, TextAnchor.UpperRight);
            rightBig = Make(44, FontStyle.BoldAndItalic, TextAnchor.UpperRight);
            rightMed = Make(30, FontStyle.BoldAndItalic, TextAnchor.UpperRight);
            center = Make(24, FontStyle.Bold, TextAnchor.MiddleCenter);
            centerBig = Make(44, FontStyle.BoldAndItalic, TextAnchor.MiddleCenter);
            calloutName = Make(40, FontStyle.Bold, TextAnchor.MiddleLeft);
            calloutSpot = Make(34, FontStyle.Normal, TextAnchor.MiddleLeft);
            calloutPoints = Make(40, FontStyle.Bold, TextAnchor.MiddleLeft);
            calloutTag = Make(17, FontStyle.Bold, TextAnchor.MiddleCenter);
            calloutChain = Make(22, FontStyle.Normal, TextAnchor.MiddleLeft);
            calloutPending = Make(24, FontStyle.Bold, TextAnchor.MiddleLeft);
        }

        private void OnGUI()
        {
            if (run == null || rider == null || tracker == null) return;

            // Nothing is drawn while the run is held.
            if (run.Held) return;
            Init();
            // Scaling by height alone fixes H at 1080, while W follows the aspect ratio. For
            // example, 2560×1440 gives s = 1.333 and W = 1920, and 1280×720 gives s = 0.667 and W
            // = 1920.
            float s = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            float W = Screen.width / s;
            const float H = 1080f;

            var sc = tracker.Scorer;
            // saidUp starts at -1, so the first pass always logs; after that a line is logged only
            // when RiveHudUp changes.
            if (saidUp != (RiveHudUp ? 1 : 0))
            {
                saidUp = RiveHudUp ? 1 : 0;
                Debug.Log(RiveHudUp
                    ? "[HUD] old HUD: only its debug line (the Rive HUD is up)"
                    : "[HUD] old HUD drawing");
            }

            // The Rive HUD draws everything else; only the debug line is left to this class.
            if (RiveHudUp)
            {
                if (run.ShowDebug) DrawDebugLine(H);
                return;
            }

            // Objective banner and timer
            {
                // Seconds left before par. Once par has passed this is negative, so it shows as
                // 0:00.0 and stays red, because the red threshold is anything under 10.
                float d = run.parTime - run.RunTime;
                // The panel covers the banner's area, so the timer alone is moved to just right of
                // the panel's edge.
                if (TuningPanelView.Shown)
                {
                    // With the tuning panel open, only the timer is drawn, beside the panel.
                    var t = new Rect(TuningPanelView.CoverRight(W) + 20f, 22f, 150f, 60f);
                    Panel(t, 0.55f);
                    Text(t, FormatTime(Mathf.Max(0f, d)), new GUIStyle(med) { alignment = TextAnchor.MiddleCenter, fontSize = 30 }, d < 10f ? Red : Color.white);
                }
                else
                {
                    // A 720-wide banner centred on W; the icon, title, text and timer below are
                    // all offsets from W * 0.5.
                    Panel(new Rect(W * 0.5f - 360f, 22f, 720f, 78f), 0.55f);
                    var icon = new Rect(W * 0.5f - 350f, 34f, 54f, 54f);
                    Box(icon, Yellow);
                    Text(icon, "!", new GUIStyle(centerBig) { fontSize = 40 }, Color.black, false);
                    Text(new Rect(W * 0.5f - 280f, 28f, 560f, 30f), "OBJECTIVE", new GUIStyle(med) { alignment = TextAnchor.UpperCenter }, Yellow);
                    Text(new Rect(W * 0.5f - 280f, 60f, 560f, 30f), "Ride down Gough Street to the subway on time!", new GUIStyle(small) { alignment = TextAnchor.UpperCenter }, Color.white);
                    Text(new Rect(W * 0.5f + 230f, 40f, 110f, 40f), FormatTime(Mathf.Max(0f, d)),
                        new GUIStyle(med) { alignment = TextAnchor.MiddleRight, fontSize = 30 }, d < 10f ? Red : Color.white);
                }
            }

            // Score
            Text(new Rect(W - 40f - 500f, 24f, 500f, 50f), string.Format("SCORE: {0:N0}", sc.Banked), rightBig, Color.white);

            // The results screen replaces the callout.
            if (run.Mode != RunMode.Results) DrawCallout(W, sc);

            // Push meter
            Panel(new Rect(30f, 970f, 300f, 80f), 0.45f);
            // While the rider is too fast to push, the label dims and any remaining charges draw
            // at 35% alpha.
            bool later = rider.PushTooFast;
            Text(new Rect(46f, 976f, 120f, 30f), "PUSH", med, later ? Dim : Color.white);
            // One box per maximum charge, filled green for each charge still left. For example,
            // with 3 charges and 1 left, the first box is green and the other two are faint.
            for (int i = 0; i < rider.tuning.pushCharges; i++)
            {
                Box(new Rect(130f + i * 34f, 982f, 24f, 24f),
                    i >= rider.PushCharges ? new Color(1, 1, 1, 0.18f) : later ? new Color(Green.r, Green.g, Green.b, 0.35f) : Green);
            }
            // The note is placed just right of the last box, at 136 + 34 per charge, and is drawn
            // only when there are at most 4 boxes.
            if (later && rider.tuning.pushCharges <= 4)
            {
                // Too fast to push: show the speed a push works under.
                Text(new Rect(136f + rider.tuning.pushCharges * 34f, 978f, 120f, 30f),
                    $"under {rider.PushSpeedLimit * 3.6f:0}", small, Dim);
            }
            // Speed is in m/s (see the debug line); multiplying by 3.6 gives km/h.
            Text(new Rect(46f, 1012f, 280f, 30f), $"{rider.Speed * 3.6f:0} km/h", small, Dim);

            if (run.ShowDebug) DrawDebugLine(H);

            // The level's buttons, as a hint line at the bottom.
            float bottom = 1028f;
            // Right-aligned in an 800-wide box ending 40 units from the right edge.
            Text(new Rect(W - 840f, bottom, 800f, 30f), TuningPanel.Available ? HintWithTuning : Hint, new GUIStyle(small) { alignment = TextAnchor.UpperRight }, Dim);

            // Because && binds tighter than ||, the controls show during the first 7 s of an
            // Objective run or while Tab is held, and never on the results screen.
            // Keyboard.current is null when there is no keyboard.
            if ((run.Mode == RunMode.Objective && run.RunTime < 7f
                 || Keyboard.current != null && Keyboard.current.tabKey.isPressed) && run.Mode != RunMode.Results)
                DrawControls(W);

            // An online round's panel takes the place of the bail, pause and results screens.
            bool roundPanel = StreetHudBinder.OnlineRound != null && StreetHudBinder.OnlineRound();
            // The bail text appears only in Objective mode; in other modes, or while an online
            // round panel is up, nothing is drawn for a bail.
            if (rider.State == RideState.Bailed && run.Mode == RunMode.Objective && !roundPanel)
            {
                Text(new Rect(0f, 360f + 28.8f, W, 80f), "BAIL!", new GUIStyle(huge) { fontSize = 84 }, Red);
                Text(new Rect(0f, 440f + 28.8f, W, 40f), BailText(rider.LastBailReason), new GUIStyle(center) { fontSize = 30 }, Color.white);
                Text(new Rect(0f, 540f - 27.2f, W, 40f), "Press R (or Create) to run it back", center, Dim);
            }

            if (run.Mode == RunMode.Paused && !roundPanel) DrawPause(W, H);
            if (run.Mode == RunMode.Results && !roundPanel) DrawResults(W, H);
        }

        // The debug line: rider state, speed, segment and run id.
        private void DrawDebugLine(float H)
        {
            // Placed at H - 150, which is y = 930, just above the push meter panel.
            Text(new Rect(46f, H - 150f, 600f, 30f), string.Format("{0}  v={1:0.0} m/s  seg={2}  run={3}",
                rider.State, rider.Speed, rider.SegmentId, run.RunId), small, Yellow);
        }

        /// <summary>
        /// A full-screen dim, then either the controls sheet (when the menu has it open) or the
        /// item list.
        /// </summary>
        private void DrawPause(float W, float H)
        {
            Box(new Rect(0, 0, W, H), new Color(0f, 0f, 0f, 0.55f));
            var m = run.Menu;
            if (m.ControlsOpen)
            {
                DrawControls(W);
                Text(new Rect(40f, H - 100f, 800f, 30f), "Esc / Circle: back", small, Dim);
                return;
            }
            Text(new Rect(0f, H * 0.3f, W, 80f), "PAUSED", huge, Color.white);
            for (int i = 0; i < m.Count; i++)
            {
                // Focus is compared by its integer value, so its values have to match the item
                // indices 0..Count-1.
                bool sel = (int)m.Focus == i;
                string word = PauseMenu.WordOf(i);
                string line = sel ? "›  " + word + "  ‹" : word;
                Text(new Rect(0f, H * 0.3f + 110f + i * 56f, W, 50f), line,
                    new GUIStyle(center) { fontSize = 36 }, sel ? Yellow : Dim);
            }
            // The key hint sits 12 units below where the next item would go.
            Text(new Rect(0, H * 0.3f + 122f + m.Count * 56f, W, 40f),
                "W / S · D-pad: choose     Space · Cross: select     Esc · Options: resume", center, Dim);
        }

        private void DrawCallout(float W, ComboScorer sc)
        {
            float now = Time.unscaledTime;
            float ta = callout.TrickAlpha(now);
            float ra = callout.ResultAlpha(now);
            string prov = tracker.ProvisionalLabel;
            bool ch = !string.IsNullOrEmpty(prov);
            bool chaining = sc.Active;
            // Returns early when nothing is visible, so no empty panel is drawn.
            if (ta <= 0f && ra <= 0f && !ch && !chaining) return;

            string name = "", spot = "", points = "", chain = "", pend = "", mult = "";
            bool link = false, first = false;
            Color c = Color.white;
            float alpha = 1f;

            // Trick: the name and the spot it landed at are one callout.
            if (ta > 0f)
            {
                var (nm, sp) = TrickCallout.SplitTag(callout.Name, callout.Tag);
                name = nm;
                spot = sp;
                points = TrickCallout.PointsText(callout.Points);
                link = callout.Link;
                first = callout.NewSpot;
                alpha = ta;
            }
            else if (ch)
            {
                // The provisional trick is still in progress, so it has no points or tags and
                // draws dimmed at full alpha.
                name = prov + "  …";
                c = Dim;
            }
            else if (ra > 0f)
            {
                // The result of a chain is its own line.
                name = callout.Result;
                c = callout.ResultLost ? Dim : Accent;
                alpha = ra;
            }

            // The live chain and its pending total: what the player is building toward banking.
            if (chaining)
            {
                chain = TrickCallout.ChainText(sc.Labels, 4);
                pend = sc.PendingTotal.ToString("N0");
                mult = TrickCallout.MultiplierText(sc.Multiplier);
            }

            float nw = name.Length > 0 ? calloutName.CalcSize(new GUIContent(name)).x : 0f;
            float sw = spot.Length > 0 ? calloutSpot.CalcSize(new GUIContent(spot)).x : 0f;
            float pw = points.Length > 0 ? calloutPoints.CalcSize(new GUIContent(points)).x : 0f;
            // Each tag's width includes its 16-unit gap: 98 = 16 + the 82-wide link tag, and 134 =
            // 16 + the 118-wide NEW SPOT tag. These must stay in step with the rects drawn below.
            float line1 = nw + sw + (pw > 0f ? 16f + pw : 0f)
                        + (link ? 98f : 0f) + (first ? 134f : 0f);
            // The pending figure, a 10-unit gap, then the multiplier; the same layout is drawn at
            // the end.
            float pendW = chaining ? (calloutPending.CalcSize(new GUIContent(pend)).x + 10f
                                      + calloutPending.CalcSize(new GUIContent(mult)).x) : 0f;
            float chainW = chain.Length > 0 ? calloutChain.CalcSize(new GUIContent(chain)).x : 0f;
            // 36 units separate the chain labels from the pending block.
            float line2 = chaining ? (chainW + 36f + pendW) : 0f;

            float pad = 56f;
            // The wider line plus 56 units of padding, kept between 360 and W - 80. For example,
            // line1 = 400 with no chain gives w = 456.
            float w = Mathf.Clamp(Mathf.Max(line1, line2) + pad, 360f, W - 80f);
            // The panel is 112 tall with the chain line and 68 tall without it.
            float ph = chaining ? 112f : 68f;
            float x = W * 0.5f - w * 0.5f;
            // One panel behind everything, so the two lines read as one callout rather than two notices.
            Rounded(new Rect(x, 690f, w, ph),
                new Color(CalloutPanel.r, CalloutPanel.g, CalloutPanel.b, CalloutPanel.a * (chaining ? 1f : alpha)),
                14f);

            // Line 1: name, spot, points and tags, centred as a whole.
            float startX = W * 0.5f - line1 * 0.5f;
            // When no chain is live, the text alpha is alpha squared (0.5 gives 0.25), so the text
            // fades faster than the panel behind it. While chaining, it is the plain alpha.
            Text(new Rect(startX, 700f, nw + 4f, 48f), name, calloutName, Fade(c, alpha * (chaining ? 1f : alpha)), false);
            // startX moves right by each drawn width, mirroring the sum in line1, so the whole row
            // stays centred.
            startX += nw;
            if (sw > 0f)
            {
                // The spot is secondary to the name.
                Text(new Rect(startX, 702f, sw + 4f, 48f), spot, calloutSpot, Fade(Dim, alpha * (chaining ? 1f : alpha)), false);
                startX += sw;
            }
            if (pw > 0f)
            {
                startX += 16f;
                Text(new Rect(startX, 700f, pw + 4f, 48f), points, calloutPoints, Fade(Accent, alpha * (chaining ? 1f : alpha)), false);
                startX += pw;
            }
            if (link)
            {
                startX += 16f;
                // The tag is drawn as an outline only, with the 2-unit outline width.
                var tag = new Rect(startX, 710f, 82f, 28f);
                Rounded(tag, Fade(Accent, alpha * (chaining ? 1f : alpha)), 8f, 2f);
                Text(tag, "+ LINK", calloutTag, Fade(Accent, alpha * (chaining ? 1f : alpha)), shadow: false);
                startX += 82f;
            }
            if (first)
            {
                startX += 16f;
                var tag = new Rect(startX, 710f, 118f, 28f);
                Rounded(tag, Fade(Accent, alpha * (chaining ? 1f : alpha)), 8f, 2f);
                Text(tag, "NEW SPOT", calloutTag, Fade(Accent, alpha * (chaining ? 1f : alpha)), shadow: false);
            }

            if (chaining)
            {
                float y = 752f;
                // The pending total, right-aligned, in two weights: the figure, then the multiplier after it.
                float px = x + w - 28f - pendW;
                // The chain text fills from the left padding to 36 units before the pending block.
                // Its width is clamped at 0 so that a narrow panel never gives a negative rect.
                Text(new Rect(x + 28f, y, Mathf.Max(0f, px - (x + 28f) - 36f), 34f), chain, calloutChain, Dim, false);
                // pMult holds the width of the pending figure; the multiplier is drawn 10 units
                // after it.
                float pMult = calloutPending.CalcSize(new GUIContent(pend)).x;
                Text(new Rect(px, y, pMult + 4f, 34f), pend, calloutPending, Color.white, false);
                Text(new Rect(px + pMult + 10f, y, pendW - pMult, 34f), mult, calloutPending, Accent, false);

                // The chain's hold: a bar that runs down while the next trick must still come.
                float g = sc.Suspended ? 1f : sc.Grace01;
                // A 4-unit bar, 8 units above the panel's bottom and inset 14 units on each side.
                Box(new Rect(x + 14f, 690f + ph - 8f, (w - 28f) * g, 4f), Accent);
            }
        }

        /// <summary>
        /// Multiplies the colour's own alpha by a clamped to 0–1, so a fade never brightens a
        /// colour past its base alpha.
        /// </summary>
        private static Color Fade(Color c, float a) => new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(a));

        /// <summary>A filled rounded rectangle, with an optional outline.</summary>
        private void Rounded(Rect r, Color c, float radius, float outline = 0f)
        {
            // Unity's DrawTexture overload with colour, border width and radius; a border width of
            // 0 fills the shape, and a positive one draws only the outline.
            GUI.DrawTexture(r, white, ScaleMode.StretchToFill, true, 0f, c, outline, radius);
        }

        // The keys the level actually uses, on one screen.
        private void DrawControls(float W)
        {
            string[] rows =
            {
                "A / D  · L-stick       steer; spin in the air and in a butter",
                "Arrows  · R-stick    which trick: the grab, nose or tail",
                "Space  · Cross        hold to crouch, let go to pop",
                "J  · Square / R2     grab (in the air)",
                "K  · Triangle          hold to lock onto a rail",
                "    on a rail: pop with K held hops to the next slide",
                "    pop with K let go leaves it (steer to spin out)",
                "L  · Circle             butter (3–14 m/s): nose or tail",
                "E  · R1                  push (3 charges)",
                "S  · L2                  brake",
                "Esc  · Options        pause",
                "R  · Create            restart",
                "F1/F2/F3              main / test pad / slope",
            };
            // The panel grows with the row count: 13 rows give a height of 64 + 442 = 506.
            var b = new Rect(40f, 130f, 540f, 64f + rows.Length * 34f);
            Panel(b, 0.55f);
            Text(new Rect(b.x + 18f, b.y + 12f, 400f, 30f), "CONTROLS", med, Yellow);
            for (int i = 0; i < rows.Length; i++)
                Text(new Rect(b.x + 18f, b.y + 52f + i * 34f, 510f, 30f), rows[i], small, Color.white);
        }

        private void DrawResults(float W, float H)
        {
            // With a trick camera on the rig, the panel sits on the left and the screen is left
            // undimmed.
            bool wide = run.cameraRig != null && run.cameraRig.trickCamera;
            var b = wide
                // With the trick camera, the panel sits to the left and the screen is not dimmed.
                ? new Rect(W * 0.04f, H * 0.2f, 660f, 470f)
                : new Rect(W * 0.5f - 380f, H * 0.22f, 760f, 470f);
            if (!wide) Box(new Rect(0, 0, W, H), new Color(0, 0, 0, 0.45f));
            Panel(b, 0.7f);
            bool ok = run.MadeTrain;
            // The title is chosen in order: made the train, then bailed, then missed.
            Text(new Rect(b.x, b.y + 20f, b.width, 70f), ok ? "OBJECTIVE: COMPLETE!" : rider.State == RideState.Bailed ? "BAILED AT THE FINISH" : "MISSED THE TRAIN",
                new GUIStyle(centerBig) { fontSize = wide ? 44 : 50 }, ok ? Yellow : Red);
            Text(new Rect(b.x, b.y + 110f, b.width, 40f), "Time  " + FormatTime(run.RunTime) + "   (par " + FormatTime(run.parTime) + ")", center, Color.white);
            // Results show run.FinalScore, while the live HUD shows the scorer's Banked value.
            var banked = run.FinalScore;
            Text(new Rect(b.x, b.y + 170f, b.width, 70f), string.Format("SCORE  {0:N0}", banked), new GUIStyle(huge) { fontSize = 60 }, Color.white);
            Text(new Rect(b.x, b.y + 250f, b.width, 40f), string.Format("Best this session  {0:N0}", run.SessionBest), center, Dim);
            var re = new Rect(b.center.x - 150f, b.y + 330f, 300f, 70f);
            Box(re, Yellow);
            Text(re, "RE-RUN", new GUIStyle(centerBig) { fontSize = 36 }, Color.black, false);
            Text(new Rect(b.x, b.y + 410f, b.width, 40f), "Space / A  or  R", center, Dim);
        }

        /// <summary>
        /// Any reason not listed gives an empty line under "BAIL!".
        /// </summary>
        private static string BailText(BailReason r)
        {
            switch (r)
            {
                case BailReason.SidewaysLanding: return "Sideways landing: line the board up with your travel";
                case BailReason.HardImpact: return "Hard impact: too much drop, land on the slope";
                case BailReason.Crash: return "Crashed into an obstacle";
                case BailReason.OutOfBounds: return "Out of bounds";
            }
            return "";
        }

        /// <summary>
        /// Minutes, then seconds to one decimal place. For example, 75.3 gives m = 1 and s = 15.3,
        /// shown as "1:15.3", and 5 gives "0:05.0".
        /// </summary>
        private static string FormatTime(float t)
        {
            int m = Mathf.FloorToInt(t / 60f);
            float s = t - m * 60;
            return string.Format("{0}:{1:00.0}", m, s);
        }

        /// <summary>
        /// A dark blue-grey fill at the given alpha, shared by every backing panel.
        /// </summary>
        private void Panel(Rect r, float alpha) => Box(r, new Color(0.04f, 0.06f, 0.1f, alpha));

        /// <summary>
        /// Tints the white texture through GUI.color and restores the old value, so later IMGUI
        /// draws are not tinted.
        /// </summary>
        private void Box(Rect r, Color c)
        {
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, white);
            GUI.color = old;
        }

        /// <summary>
        /// The optional drop shadow sits 2 units down and right, in black at 80% of the text's
        /// alpha. Styles are shared fields, so the text colour is set only for each label and then
        /// restored.
        /// </summary>
        private static void Text(Rect r, string text, GUIStyle style, Color c, bool shadow = true)
        {
            if (shadow)
            {
                var prev = style.normal.textColor;
                style.normal.textColor = new Color(0, 0, 0, c.a * 0.8f);
                GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, style);
                style.normal.textColor = prev;
            }
            var old = style.normal.textColor;
            style.normal.textColor = c;
            GUI.Label(r, text, style);
            style.normal.textColor = old;
        }
    }
}
