/*
 * Lays out the shared pause panel for both riders as scaled panel items appended to an existing
 * list, and decides pause commands from step, confirm and back input. The layout draws one row for
 * each entry in LocalPauseMenu.Words and highlights the row matching the menu's Focus, so the two
 * classes share one order of labels.
 */
using NorvaLor.Menu;
using NorvaLor.Online;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Local {
/// <summary>Both riders' combined pause choices, derived from a window size.</summary>
public static class LocalPauseLayout {
    static readonly Color32 Ink = new(11, 11, 12, 255), Paper = new(255, 255, 255, 255), Tape = new(255, 229, 0, 255);

    public static Rect Box(Vector2 size) {
        // The box is at most 400 units wide, keeps a 20-unit margin on each side and starts 22%
        // down the window.
        float s = LocalMenuLayout.Scale(size), width = Mathf.Min(400 * s, size.x - 40 * s);
        return new((size.x - width) / 2f, size.y * .22f, width, 390 * s);
    }

    public static void Add(PanelList list, Vector2 size, int focus, IPanelMeasure font) {
        if (font == null) return;
        float scale = LocalMenuLayout.Scale(size); var box = Box(size);
        // statusStart is the index of the panel block about to be added. The body labels pass it
        // as their On value, while the title passes tapeStart, the index of its tape block.
        int statusStart = list.Items.Count;
        list.Items.Add(new() { Kind = PanelKind.Block, R = box, Colour = Ink });
        list.Items.Add(new() { Kind = PanelKind.Outline, R = box, Colour = Paper, Line = scale });
        var title = new Rect(box.x + 20 * scale, box.y + 20 * scale, box.width - 40 * scale, 54 * scale);
        int tapeStart = list.Items.Count;
        list.Items.Add(new() { Kind = PanelKind.Block, R = title, Colour = Tape });
        Label(list, title, "PAUSED", 36 * scale, Ink, font, tapeStart, inset: 14 * scale);
        Label(list, new(box.x + 24 * scale, box.y + 79 * scale, box.width - 48 * scale, 24 * scale),
            "BOTH RIDERS", 15 * scale, Paper, font, statusStart, 0);
        for (int i = 0; i < LocalPauseMenu.Words.Length; i++) {
            // With three words the rows start at 115, 180 and 245 and are 56 tall, so the last
            // ends at 301, above the prompts at 324 and 352.
            var r = new Rect(box.x + 20 * scale, box.y + (115 + 65 * i) * scale, box.width - 40 * scale, 56 * scale);
            if (focus == i) {
                list.Items.Add(new() { Kind = PanelKind.Outline, R = r, Colour = Paper, Line = 1.5f * scale });
                list.Items.Add(new() { Kind = PanelKind.Arrow,
                    R = new(r.x + 12 * scale, r.center.y - 9 * scale, 18 * scale, 18 * scale),
                    Colour = Tape, Turn = 90 });
            }
            Label(list, new(r.x + 45 * scale, r.y, r.width - 55 * scale, r.height), LocalPauseMenu.Words[i],
                28 * scale, Paper, font, statusStart, 0);
        }
        Label(list, new(box.x + 24 * scale, box.y + 324 * scale, box.width - 48 * scale, 24 * scale),
            "ENTER / A  CHOOSE", 16 * scale, Paper, font, statusStart, 0);
        Label(list, new(box.x + 24 * scale, box.y + 352 * scale, box.width - 48 * scale, 24 * scale),
            "ESC / B  RESUME", 16 * scale, Paper, font, statusStart, 0);
    }

    static void Label(PanelList list, Rect r, string text, float px, Color32 colour, IPanelMeasure font,
        int on, float inset) {
        int gridPx = Mathf.RoundToInt(px);
        var m = font.Measure(text, gridPx);
        float baseline = r.center.y + (m.y - m.z) / 2f;
        // The inset shifts both the drawing X and the left edge of the ink rect, so the title's
        // ink starts 14 units in.
        list.Items.Add(new() { Kind = PanelKind.Label, R = r, Text = text, Px = gridPx, X = r.x + inset, Baseline = baseline,
            Colour = colour, On = on, Ink = new(r.x + inset, baseline - m.y, m.x, m.y + m.z) });
    }
}

/// <summary>Pure pause-command decision and wrapping focus. Its labels and order are shared with the pause layout.</summary>
public sealed class LocalPauseMenu {
    public enum Command { None, Resume, ReRun, Menu }
    public static readonly string[] Words = { "RESUME", "RE-RUN", "MENU" };
    public bool IsOpen { get; private set; }
    public int Focus { get; private set; }
    public void Open() { IsOpen = true; Focus = 0; }
    public void Close() => IsOpen = false;
    /// <summary>
    /// Back wins over confirm, and both close the menu. Step input is applied only when neither is
    /// pressed, and a closed menu always returns None.
    /// </summary>
    public Command Handle(int step, bool confirm, bool back) {
        if (!IsOpen) return Command.None;
        if (back) { Close(); return Command.Resume; }
        // The command is Focus + 1, so Words must keep the order of Command after None: 0 gives
        // Resume, 1 ReRun and 2 Menu.
        if (confirm) { var c = (Command)(Focus + 1); Close(); return c; }
        // Only the sign of step matters, so a larger step still moves the focus by one.
        if (step != 0) Focus = MenuModel.Wrap(Focus + (step < 0 ? -1 : 1), Words.Length);
        return Command.None;
    }
}
}
