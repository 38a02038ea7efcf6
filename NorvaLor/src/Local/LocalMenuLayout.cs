/*
 * Builds the local play-choice menu and the per-player badge as scaled rectangles and panel items
 * for any window size, and checks that the built items stay inside that window. LocalOutcome turns
 * a run's mode and ride state into an end kind and a status line. LocalPadProof registers two
 * virtual gamepads and, after Begin, queues a scripted stick and button state for each pad every
 * frame, steering by each rider's z position. Scale, Box and Row feed both Build and Fits, so one
 * window size must be passed to both.
 */
using NorvaLor.Online;
using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace NorvaLor.Local {
/// <summary>Display-space model of the local play choice without a fixed reference resolution, scaled to the player's window.</summary>
public static class LocalMenuLayout {
    static readonly Color32 Ink = new(11, 11, 12, 255), Paper = new(255, 255, 255, 255);
    /// <summary>Player-window coordinates consumed by both measurement and drawing, so menus fit any window size.</summary>
    public static Vector2 WindowSize => Application.isBatchMode && LocalUiDiagnostics.CaptureSize.HasValue
        ? LocalUiDiagnostics.CaptureSize.Value
        : new Vector2(Screen.width, Screen.height);
    /// <summary>
    /// The scale is the smaller of the width and height ratios to 1512×982, clamped to 0.65–1.5:
    /// 756×491 gives 0.5, raised to 0.65, and 3024×1964 gives 2, capped at 1.5.
    /// </summary>
    public static float Scale(Vector2 size) => Mathf.Clamp(Mathf.Min(size.x / 1512f, size.y / 982f), .65f, 1.5f);
    public static Rect Box(Vector2 size) {
        // At 1512×982 the scale is 1, so width is min(1464, 660) = 660 and height is 360, which
        // puts the box at (426, 311).
        float scale = Scale(size), width = Mathf.Min(size.x - 48f * scale, 660f * scale), height = 360f * scale;
        return new((size.x - width) / 2f, (size.y - height) / 2f, width, height);
    }
    /// <summary>
    /// Rows sit 64 units apart from 96 below the box top. In the 1512×982 box, row 1 is at (450,
    /// 471), 612 wide and 56 tall.
    /// </summary>
    public static Rect Row(Vector2 size, int row) {
        float s = Scale(size); var b = Box(size);
        return new(b.x + 24 * s, b.y + (96 + row * 64) * s, b.width - 48 * s, 56 * s);
    }
    public static PanelList Build(Vector2 size, int focus, bool pad, IPanelMeasure font) {
        var list = new PanelList { State = "local-choice" };
        // Without a font no text can be measured, so the list keeps only its State and has no
        // items.
        if (font == null) return list;
        float scale = Scale(size); var b = Box(size);
        list.Items.Add(new() { Kind = PanelKind.Block, R = b, Colour = Ink });
        Label(list, new(b.x + 28 * scale, b.y + 24 * scale, b.width - 56 * scale, 44 * scale), "PLAY WITH A FRIEND",
            Mathf.RoundToInt(28 * scale), font);
        for (int i = 0; i < 2; i++) {
            var r = Row(size, i);
            // Only the focused row gets an outline, and its line width never drops below 1 pixel.
            if (focus == i) list.Items.Add(new() { Kind = PanelKind.Outline, R = r, Colour = Paper,
                Line = Mathf.Max(1f, scale) });
            var text = new Rect(r.x + 16 * scale, r.y, r.width - 32 * scale, r.height);
            Label(list, text, (focus == i ? "> " : "  ") + (i == 0 ? "ONLINE" : "ON THIS SCREEN"),
                Mathf.RoundToInt(26 * scale), font);
        }
        // The footer prompts depend on whether a pad is present.
        Label(list, new(b.x + 28 * scale, b.y + 260 * scale, b.width - 56 * scale, 30 * scale),
            pad ? "ENTER / A  CHOOSE     ESC / B  BACK" : "CONNECT A PAD FOR TWO PLAYERS",
            Mathf.RoundToInt(17 * scale), font);
        Label(list, new(b.x + 28 * scale, b.y + 300 * scale, b.width - 56 * scale, 28 * scale),
            pad ? "STICK / D-PAD  SELECT     CLICK TO CHOOSE" : "ESC / B  BACK",
            Mathf.RoundToInt(16 * scale), font);
        return list;
    }
    static void Label(PanelList list, Rect box, string text, int px, IPanelMeasure font) {
        var m = font.Measure(text, px);
        // m.y is the ink above the baseline and m.z the ink below it. This baseline centres the
        // measured ink height on the box's vertical centre.
        float baseline = box.center.y + (m.y - m.z) / 2f;
        list.Items.Add(new() { Kind = PanelKind.Label, R = box, Colour = Paper, Text = text, Px = px, X = box.x,
            Baseline = baseline, Ink = new(box.x, baseline - m.y, m.x, m.y + m.z) });
    }
    /// <summary>The model must fit the same window used to draw it; this is the testable accessibility invariant.</summary>
    public static bool Fits(PanelList list, Vector2 size) {
        var screen = new Rect(Vector2.zero, size);
        foreach (var item in list.Items) {
            // Labels are checked by their measured ink, not by their layout box. Every other kind
            // is checked by R. An empty list fits.
            var r = item.Kind == PanelKind.Label ? item.Ink : item.R;
            if (r.xMin < screen.xMin || r.yMin < screen.yMin || r.xMax > screen.xMax
                || r.yMax > screen.yMax) return false;
            // A label's ink must also stay inside its own box, so text that overflows its row
            // fails even when it is still on screen.
            if (item.Kind == PanelKind.Label && (r.xMin < item.R.xMin || r.xMax > item.R.xMax
                || r.yMin < item.R.yMin || r.yMax > item.R.yMax)) return false;
        }
        return true;
    }
    /// <summary>Badge centred at the top of a player's viewport, sized around its measured text.</summary>
    public static Rect PlayerBadge(Rect viewport, float textWidth, float textHeight) {
        // The height is at least 32. For example, text 20 high gives 36, and the width is the text
        // width plus 28.
        float height = Mathf.Max(32, textHeight + 16), width = textWidth + 28;
        return new(viewport.center.x - width / 2f, viewport.y + 12, width, height);
    }
}

public readonly struct LocalOutcome {
    public readonly int Player;
    public readonly int Score;
    public readonly float Time;
    public readonly LocalEnd End;
    public readonly BailReason Reason;
    public LocalOutcome(int player, int score, float time, LocalEnd end, BailReason reason = BailReason.None) {
        Player = player; Score = score; Time = time; End = end; Reason = reason;
    }
    /// <summary>
    /// In Results mode a bail at the end wins over finishing, and anything else counts as timed
    /// out. In other modes a bail is checked before Paused, and anything else counts as Riding.
    /// </summary>
    public static LocalEnd Kind(RunMode mode, RideState current, bool bailedAtEnd, bool finished) =>
        mode == RunMode.Results
            ? bailedAtEnd ? LocalEnd.Bailed : finished ? LocalEnd.Finished : LocalEnd.TimedOut
            : current == RideState.Bailed || bailedAtEnd ? LocalEnd.Bailed
            : mode == RunMode.Paused ? LocalEnd.Paused : LocalEnd.Riding;
    /// <summary>
    /// For example, player 2 with End Finished reads "PLAYER 2 FINISHED".
    /// </summary>
    public string Status => "PLAYER " + Player + (End switch {
        LocalEnd.Bailed => " BAILED", LocalEnd.Finished => " FINISHED", LocalEnd.TimedOut => " TIME LIMIT",
        LocalEnd.Paused => " PAUSED", _ => " STILL RIDING" });
}

/// <summary>The proof surface: two device-registered pads driven through a scripted ride of a local session.</summary>
[DefaultExecutionOrder(300)]
public sealed class LocalPadProof : MonoBehaviour {
    readonly Gamepad[] pads = new Gamepad[2];
    /// <summary>
    /// kicker latches per pad once the spin point is passed, so each spin is armed only once. spin
    /// holds the yaw still to be turned.
    /// </summary>
    readonly bool[] kicker = new bool[2];
    readonly float[] spin = new float[2];
    public LocalSession Session { get; private set; }
    public void Begin() {
        // These settings let queued pad events keep taking effect while the player window has no
        // focus.
        InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
        Application.runInBackground = true;
        pads[0] = InputSystem.AddDevice<Gamepad>("Local proof first pad");
        pads[1] = InputSystem.AddDevice<Gamepad>("Local proof second pad");
        Session = LocalSession.Begin(false);
    }
    /// <summary>
    /// Lane gives the second rider a target x for each z band, alternating between 0 and about -4.
    /// </summary>
    static float Lane(float z) => z < 55 ? 0 : z < 100 ? -4 : z < 140 ? 0 : z < 200 ? -4.2f : z < 215 ? 0 : -4;
    void Update() {
        // Nothing is queued until Begin has run and the second player has a nonzero RunId.
        if (Session == null || Session.Players == null || Session.Players[1].RunId == 0) return;
        for (int index = 0; index < 2; index++) {
            var run = Session.Players[index];
            var rider = run.rider;
            var p = rider.transform.position;
            // The pad state is rebuilt from neutral each frame, so a button stays down only for
            // the frames that set it.
            var state = new GamepadState();
            bool second = index == 1;
            if (run.Mode == RunMode.Playing) {
                if (rider.State == RideState.Grounded || rider.State == RideState.Buttering) {
                    var heading = new Vector3(rider.Velocity.x, 0, rider.Velocity.z);
                    // Below a speed of 1 the velocity direction is unreliable, so the rider's own
                    // heading is used instead.
                    if (heading.magnitude < 1) heading = rider.Heading;
                    float target = second ? Lane(p.z) - p.x : 4 - p.x;
                    // The steering error is aimed at a point 9 ahead along z and divided by 12
                    // degrees. An 18.4° error toward (3, 0, 9) gives 1.53, which the next line
                    // clamps to full stick.
                    float sign = Vector3.SignedAngle(heading.normalized, new Vector3(target, 0, 9f).normalized, Vector3.up) / 12f;
                    state.leftStick = new(Mathf.Clamp(sign, -1f, 1f), 0);
                    if (rider.Speed < 3.5f) state = state.WithButton(GamepadButton.RightShoulder, true);
                }
                if (second) {
                    if (p.z is > 73 and < 92 or > 224 and < 241) state = state.WithButton(GamepadButton.Y, true);
                    if (p.z is > 74 and < 74.6f or > 225 and < 225.6f) state = state.WithButton(GamepadButton.A, true);
                    if (p.z is > 112 and < 124 && rider.State != RideState.Airborne) state = state.WithButton(GamepadButton.B, true);
                    if (p.z is > 165 and < 170.6f && rider.State == RideState.Grounded) state = state.WithButton(GamepadButton.A, true);
                    // Passing z 170.6 arms a 360-degree spin once for this pad.
                    if (p.z >= 170.6f && !kicker[index]) { kicker[index] = true; spin[index] = 360; }
                    if (rider.State == RideState.Airborne && spin[index] > 0) {
                        // The spin target is compared with the absolute AirYaw. The stick stays
                        // fully right until no more than 40 degrees remain, and X is held between
                        // 60 degrees turned and 30 remaining.
                        float remaining = spin[index] - Mathf.Abs(rider.AirYaw);
                        state.leftStick = new(remaining > 40 ? 1 : 0, 0);
                        if (Mathf.Abs(rider.AirYaw) > 60 && remaining > 30) state = state.WithButton(GamepadButton.X, true);
                        // Clearing spin stops the airborne steering for the rest of the run.
                        if (remaining <= 40) spin[index] = 0;
                    }
                }
            }
            // A state is queued every frame, including a neutral one when the run is not Playing.
            InputSystem.QueueStateEvent(pads[index], state);
        }
    }
    void OnDestroy() {
        // Only pads still registered with the input system are removed.
        foreach (var pad in pads) if (pad != null && pad.added) InputSystem.RemoveDevice(pad);
    }
}
}
