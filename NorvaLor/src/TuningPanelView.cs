/*
 * An IMGUI view that TuningPanel adds to its own object and shows or hides by enabling it. Each
 * OnGUI pass scales the GUI to a 1080-unit-tall screen, draws a top bar and then every section
 * that TuningRegistry holds, in a scroll view. The top bar shows the total changed count, the
 * pause toggle, copy and reset buttons, and preset save and load. Slider and choice edits are
 * written to their fields at once. Typed text is held in editField and editText and only written
 * when focus leaves, on Enter, on closing, or before a load or copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// The drawing half of <see cref="TuningPanel"/>.
    ///
    /// The registry owns what there is to tune; this view draws what the
    /// registry holds, and saves, loads and copies presets of it.
    /// </summary>
    public class TuningPanelView : MonoBehaviour
    {
        /// <summary>
        /// Set by TuningPanel.Open right after AddComponent; OnGUI draws nothing while it is null.
        /// </summary>
        public TuningPanel panel;

        /// <summary>
        /// All sizes are in units of a 1080-unit-tall screen, because OnGUI scales the GUI matrix
        /// by Screen.height / 1080.
        /// </summary>
        const float PanelWidth = 700f;
        const float Margin = 16f;
        // Clear of the strip along the bottom of the screen.
        const float BottomClear = 124f;
        const float LabelW = 254f;
        const float SliderW = 124f;
        const float BoxW = 80f;
        const float UnitW = 48f;
        const float BackW = 106f;
        const float RowH = 32f;
        const float Indent = 6f;

        /// <summary>
        /// Built once by Init on the first OnGUI pass, and null until then.
        /// </summary>
        GUIStyle title, label, changedLabel, group, unit, header, button, back;
        GUIStyle box, nameBox, slider, thumb, choice, choiceOn, status, vbar;
        Texture2D white;
        Vector2 scroll;

        /// <summary>
        /// The default preset name; Save replaces it with the sanitised name, and Load replaces it
        /// with the loaded one.
        /// </summary>
        string presetName = "my tuning";
        /// <summary>
        /// The result of the last folder scan; only the first four names get Load buttons.
        /// </summary>
        List<string> presets = new List<string>();
        /// <summary>
        /// The last saved or loaded preset, passed to ChangesText by Copy; "Put all back" clears
        /// it.
        /// </summary>
        string loadedPreset;

        string message = "";
        /// <summary>
        /// Compared against Time.unscaledTime, so a message still runs out while the panel holds
        /// timeScale at 0.
        /// </summary>
        float messageUntil;

        /// <summary>
        /// Caches each field's control name so that Id does not build a new string for every field
        /// on every OnGUI pass.
        /// </summary>
        readonly Dictionary<TuningField, string> ids = new Dictionary<TuningField, string>();

        /// <summary>
        /// The field whose box has focus; its typed text stays here and does not reach the field
        /// until CommitEdit.
        /// </summary>
        TuningField editField;
        string editText;

        // False while the seed is all that is there, so the commit that opens
        // the field cannot rewrite what was there.
        bool editTyped;

        /// <summary>
        /// Marks changed labels and section heads, and tints the selected choice.
        /// </summary>
        static readonly Color Yellow = new Color(1f, 0.84f, 0.12f);
        static readonly Color Dim = new Color(1f, 1f, 1f, 0.65f);
        /// <summary>
        /// Index 0 is "off" and 1 is "on", matching the 0 or 1 that Choice returns for a boolean.
        /// </summary>
        static readonly string[] OffOn = { "off", "on" };

        /// <summary>
        /// The right edge of the panel on a screen <paramref name="W"/> wide
        /// (in 1080p-scaled units): width-capped, with a margin either side.
        /// </summary>
        public static float CoverRight(float W)
        {
            // For example, W = 1920 gives 16 + min(700, 1888) = 716, and W = 600 gives 16 + 568 =
            // 584; this is the same width rule OnGUI uses for its box.
            return Margin + Mathf.Min(PanelWidth, W - 2 * Margin);
        }

        /// <summary>
        /// Whether the panel is open right now.
        /// </summary>
        public static bool Shown { get; private set; }

        /// <summary>
        /// TuningPanel.Open enables the view, so every opening rescans the preset folder.
        /// </summary>
        void OnEnable() { Shown = true; RefreshPresets(); }

        void OnDisable()
        {
            Shown = false;
            // Closing writes any typed value, so text left in a box is not lost.
            CommitEdit();
        }

        /// <summary>
        /// Re-scanning the preset folder on every OnGUI would open a folder
        /// many times a second while the panel is open, so the scan happens
        /// when the panel opens and after a save.
        /// </summary>
        void RefreshPresets()
        {
            // On failure the earlier list stays as it was and the reason goes to the status line.
            try { presets = TuningPresets.List(TuningPresets.DefaultDirectory); }
            catch (Exception e) { Say("Presets not read: " + e.Message); }
        }

        void Say(string text)
        {
            message = text;
            // The message shows for six seconds of real time.
            messageUntil = Time.unscaledTime + 6f;
        }

        void Init()
        {
            // A left-aligned, unwrapped and clipped label style at the given size, weight and
            // colour.
            GUIStyle Label(int size, FontStyle fs, Color c)
            {
                return new GUIStyle(GUI.skin.label)
                {
                    fontSize = size, fontStyle = fs, alignment = TextAnchor.MiddleLeft,
                    wordWrap = false, clipping = TextClipping.Clip,
                    normal = { textColor = c }
                };
            }

            // Returns at once once the styles exist, so the GUIStyle copies are made only on the
            // first pass.
            if (label != null) return;
            white = Texture2D.whiteTexture;
            title = Label(26, FontStyle.Bold, Yellow);
            label = Label(18, FontStyle.Normal, Color.white);
            changedLabel = Label(18, FontStyle.Bold, Yellow);
            group = Label(19, FontStyle.Bold, new Color(0.62f, 0.82f, 1f));
            unit = Label(16, FontStyle.Normal, Dim);
            status = Label(17, FontStyle.Italic, Dim);

            header = new GUIStyle(GUI.skin.button)
            {
                fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
                fixedHeight = 40, padding = new RectOffset(14, 10, 4, 4)
            };
            button = new GUIStyle(GUI.skin.button)
            {
                fontSize = 17, fixedHeight = RowH,
                padding = new RectOffset(10, 10, 3, 3)
            };
            box = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 18, fixedHeight = 28, alignment = TextAnchor.MiddleRight,
                padding = new RectOffset(6, 6, 3, 3)
            };
            // The same text box style, but left-aligned for a preset name.
            nameBox = new GUIStyle(box) { alignment = TextAnchor.MiddleLeft };
            slider = new GUIStyle(GUI.skin.horizontalSlider)
            {
                fixedHeight = 12, margin = new RectOffset(6, 6, 10, 10)
            };
            thumb = new GUIStyle(GUI.skin.horizontalSliderThumb)
            {
                fixedWidth = 18, fixedHeight = 24
            };
            back = new GUIStyle(button)
            {
                fontSize = 15, fixedHeight = 28, padding = new RectOffset(4, 4, 3, 3)
            };
            choice = new GUIStyle(GUI.skin.button)
            {
                fontSize = 17, fixedHeight = 30, margin = new RectOffset(0, 2, 1, 1)
            };
            choiceOn = new GUIStyle(choice)
            {
                fontStyle = FontStyle.Bold
            };
            // Black text on the brightened yellow background that Choice gives the selected
            // button.
            choiceOn.normal.textColor = choiceOn.hover.textColor = choiceOn.active.textColor = Color.black;
            vbar = new GUIStyle(GUI.skin.verticalScrollbar) { fixedWidth = 18f };
        }

        void OnGUI()
        {
            if (panel == null) return;   // registered, never opened
            // Init before anything below reads title/button/box.
            Init();
            // A lower depth draws this GUI over other OnGUI scripts.
            GUI.depth = -10;
            float vs = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(vs, vs, 1));
            // W is the screen width in scaled units; for example, 2560×1440 gives vs = 1.333 and W
            // = 1920.
            float W = Screen.width / vs;
            Event e = Event.current;

            string focused = GUI.GetNameOfFocusedControl();
            // Focus has left the box being edited, whether to another control or to none, so its
            // text is written now.
            if (editField != null && focused != Id(editField)) CommitEdit();
            if (editField != null && e.type == EventType.KeyDown
                && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                // Enter writes the text. Clearing focus returns the box to f.Display, and Use
                // keeps the key from reaching other controls.
                CommitEdit();
                GUI.FocusControl(null);
                e.Use();
            }

            // Width-capped on wide screens, and clear of the bottom strip so
            // the rows never draw under whatever stands there.
            Rect box = new Rect(Margin, Margin,
                Mathf.Min(PanelWidth, W - 2 * Margin), 1080f - Margin - BottomClear);
            // A near-opaque dark backdrop behind the whole panel.
            Box(box, new Color(0.04f, 0.06f, 0.10f, 0.95f));

            // Pads the content 12 units in from each side and 10 from the top and bottom.
            GUILayout.BeginArea(new Rect(box.x + 12, box.y + 10, box.width - 24, box.height - 20));
            DrawTop();
            GUILayout.Space(6);

            // The vertical bar always shows, and no horizontal bar style is given.
            scroll = GUILayout.BeginScrollView(scroll, false, true,
                GUIStyle.none, vbar);
            // Index loop, not foreach: OnGUI runs several times a frame, so
            // walking the register must not allocate an enumerator each time.
            var sections = TuningRegistry.Sections;
            for (int i = 0; i < sections.Count; i++) DrawSection(sections[i]);
            GUILayout.Space(12);
            GUILayout.EndScrollView();

            GUILayout.EndArea();
        }

        void DrawTop()
        {
            // Sum the registry's own count per section: no per-field walk
            // across the whole tuning on every pass.
            int n = 0;
            var sections = TuningRegistry.Sections;
            for (int i = 0; i < sections.Count; i++) n += sections[i].ChangedCount;

            GUILayout.BeginHorizontal(GUILayout.Height(38));
            GUILayout.Label("TUNING", title, GUILayout.Width(124), GUILayout.Height(38));
            GUILayout.Label(n == 0 ? "nothing changed" : n + (n == 1 ? " value changed" : " values changed"),
                n == 0 ? status : changedLabel, GUILayout.Height(38));
            GUILayout.FlexibleSpace();
            GUILayout.Label(TuningPanel.KeyLabel + " closes", unit, GUILayout.Height(38));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Pause the game while open", label, GUILayout.Width(236), GUILayout.Height(RowH));
            // Choice returns the clicked index, where 1 is on; TuningPanel.UpdatePause reads the
            // flag on its next Update.
            panel.PauseWhileOpen = Choice(panel.PauseWhileOpen ? 1 : 0, OffOn, 120) == 1;
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Copy all changes", button, GUILayout.Width(170))) Copy();
            GUI.enabled = n > 0;
            if (GUILayout.Button("Put all back", button, GUILayout.Width(124)))
            {
                TuningRegistry.ResetAll(true);
                // A later Copy then passes no preset name for values that no longer come from one.
                loadedPreset = null;
                Say("Everything is back to the shipped values.");
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Preset", label, GUILayout.Width(64), GUILayout.Height(RowH));
            // Named so that OnGUI's focus check sees it as a control other than a field box.
            GUI.SetNextControlName("tuning.presetName");
            // Allows at most 40 characters.
            presetName = GUILayout.TextField(presetName, 40, nameBox, GUILayout.Width(220));
            if (GUILayout.Button("Save", button, GUILayout.Width(76))) Save();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            if (presets.Count > 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Load", label, GUILayout.Width(64), GUILayout.Height(RowH));
                // At most four preset buttons; any more are shown as a "+N more" count.
                for (int i = 0; i < presets.Count && i < 4; i++)
                    if (GUILayout.Button(presets[i], button, GUILayout.MaxWidth(140))) Load(presets[i]);
                if (presets.Count > 4)
                    GUILayout.Label("+" + (presets.Count - 4) + " more", unit, GUILayout.Height(RowH));
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            // A Say message wins for its six seconds, and the standing hint shows otherwise.
            GUILayout.Label(Time.unscaledTime < messageUntil ? message
                              : "Changes apply at once. Every launch starts from the shipped values.",
                status, GUILayout.Height(28));
        }

        void DrawSection(TuningSection s)
        {
            int n = s.ChangedCount;
            // For example, a folded section "Ride" with two changes reads "►  Ride      2
            // changed".
            string head = (s.Folded ? "►  " : "▼  ") + s.Title + (n > 0 ? "      " + n + " changed" : "");
            Color was = GUI.contentColor;
            if (n > 0) GUI.contentColor = Yellow;
            // This pass keeps the fold state it was laid out with; the toggle shows from the next layout.
            bool folded = s.Folded;
            if (GUILayout.Button(head, header)) s.Folded = !s.Folded;
            GUI.contentColor = was;

            if (folded)
            {
                GUILayout.Space(4);
                return;
            }

            string lastGroup = null;
            var fields = s.Fields;
            for (int i = 0; i < fields.Count; i++)
            {
                var f = fields[i];
                // A heading is drawn when the group differs from the previous field's group, so a
                // group name that comes back after another group is printed again.
                if (f.Group != lastGroup)
                {
                    lastGroup = f.Group;
                    // An empty group name draws no heading but still counts as the current group.
                    if (f.Group.Length > 0) GUILayout.Label(f.Group, group, GUILayout.Height(RowH));
                }
                DrawField(f);
            }

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUI.enabled = n > 0;
            // Resets only this section's fields.
            if (GUILayout.Button("Put " + s.Title + " back", button, GUILayout.Width(220))) s.ResetAll(true);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
        }

        void DrawField(TuningField f)
        {
            // Read before the controls, so the row's label and back button follow the state it had
            // at the start of this pass.
            bool changed = f.Changed;
            GUILayout.BeginHorizontal(GUILayout.Height(RowH));
            GUILayout.Space(Indent);
            GUILayout.Label(changed ? "• " + f.Label : f.Label, changed ? changedLabel : label,
                GUILayout.Width(LabelW), GUILayout.Height(RowH));

            switch (f.Kind)
            {
                case TuningKind.Bool:
                {
                    // One of the two words lights up, rather than a yes/no
                    // checkbox: every boolean reads as a state.
                    int v = f.Value > 0.5 ? 1 : 0;
                    int n = Choice(v, OffOn, 208);
                    // Writes only when a different word was clicked.
                    if (n != v) f.Set(n, true);
                    break;
                }
                case TuningKind.Enum:
                {
                    // The enum value is used as an index into DisplayNames.
                    int v = (int)f.Value;
                    int n = Choice(v, f.DisplayNames, 208);
                    if (n != v) f.Set(n, true);
                    break;
                }
                case TuningKind.Colour:
                {
                    // An opaque swatch of the colour, then the hex. Drawn on
                    // Repaint only, so the layout pass and the drawing pass
                    // agree on the controls that follow.
                    Rect box = GUILayoutUtility.GetRect(SliderW, RowH,
                        GUILayout.Width(SliderW), GUILayout.Height(RowH));
                    if (Event.current.type == EventType.Repaint)
                    {
                        // The colour is packed into the field's value as a uint; the swatch forces
                        // alpha to 255, so it always draws opaque.
                        Color32 c = TuningField.Unpack((uint)f.Value);
                        Rect sw = new Rect(box.x + 6, box.y + 5, box.width - 12, box.height - 10);
                        // A slightly larger, semi-transparent white rect behind the swatch, giving
                        // it a one-unit border.
                        GUI.DrawTexture(new Rect(sw.x - 1, sw.y - 1, sw.width + 2, sw.height + 2),
                            Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(1, 1, 1, 0.55f), 0, 0);
                        GUI.DrawTexture(sw, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0,
                            new Color32(c.r, c.g, c.b, 255), 0, 0);
                    }
                    DrawBox(f);
                    break;
                }
                default:
                {
                    float v = (float)f.Value;
                    // Reset before the slider: GUILayout.HorizontalSlider sets
                    // GUI.changed itself when it returns a new value, so
                    // clearing it AFTER would also clear the text box's change
                    // this same frame (GUI.changed is one shared flag) and a
                    // committed Enter would silently do nothing.
                    GUI.changed = false;
                    float n = GUILayout.HorizontalSlider(v, f.Min, f.Max, slider, thumb, GUILayout.Width(SliderW));
                    // Writes only a real slider move, snapped first so the stored value is a round
                    // number.
                    if (GUI.changed && n != v) f.Set(Snap(n, f), true);
                    DrawBox(f);
                    break;
                }
            }

            GUILayout.Label(f.Unit, unit, GUILayout.Width(UnitW), GUILayout.Height(RowH));
            if (changed)
            {
                string dflt = f.DefaultDisplay;
                // For example, a default of "0.25" (four characters) gives "Back to 0.25"; a
                // default longer than seven characters gives "Put back".
                if (GUILayout.Button(dflt.Length <= 7 ? "Back to " + dflt : "Put back", back, GUILayout.Width(BackW)))
                {
                    f.Reset(true);
                    // Drops the edit, so the box shows the reset value and the old typed text is
                    // not written later.
                    if (editField == f) editField = null;
                }
            }
            else
            {
                GUILayout.Space(110);
            }
            GUILayout.EndHorizontal();
        }

        void DrawBox(TuningField f)
        {
            string id = Id(f);
            GUI.SetNextControlName(id);
            bool isEdit = editField == f;
            // Shows the typed text while this field is being edited and the field's display
            // otherwise, capped at 16 characters.
            string t = GUILayout.TextField(isEdit ? editText : f.Display, 16, box, GUILayout.Width(BoxW));
            if (GUI.GetNameOfFocusedControl() == id)
            {
                // The first focused pass seeds the text with the display and leaves editTyped
                // false; only a later difference counts as typing.
                if (!isEdit) { editField = f; editText = f.Display; editTyped = false; }
                else if (t != editText) { editText = t; editTyped = true; }
            }
        }

        int Choice(int v, string[] names, float width)
        {
            GUILayout.BeginHorizontal(GUILayout.Width(width));
            Color was = GUI.backgroundColor;
            for (int i = 0; i < names.Length; i++)
            {
                // The selected option gets a brighter yellow background; the others keep the
                // current one.
                GUI.backgroundColor = i == v ? Yellow * 1.6f : was;
                // A click selects that index; with no click, the incoming v comes back unchanged.
                if (GUILayout.Button(names[i], i == v ? choiceOn : choice)) v = i;
            }
            GUI.backgroundColor = was;
            GUILayout.EndHorizontal();
            return v;
        }

        void CommitEdit()
        {
            var f = editField;
            // Cleared before the checks, so an edit is written at most once.
            editField = null;
            // Nothing is written for a box that was only focused, or for text equal to what the
            // field already shows.
            if (f == null || !editTyped || editText == null || editText == f.Display) return;
            // Text the field rejects is reported in the status line.
            if (!f.SetText(editText, true)) Say("\"" + editText + "\" is not a value for " + f.Label + ".");
        }

        static double Snap(float v, TuningField f)
        {
            // Int fields snap to whole numbers.
            if (f.Kind == TuningKind.Int) return Math.Round(v);
            // Quantise to a power of ten near a two-hundredth of the range,
            // then round again to kill the slider's float noise: 0.1 must be
            // 0.1, not 0.10000000149.
            double step = Math.Pow(10, Math.Floor(Math.Log10((f.Max - f.Min) / 200.0)));
            // Formatting to at most six decimals and parsing back strips float noise such as
            // 3.1400001.
            return float.Parse(((float)(Math.Round(v / step) * step)).ToString("0.######", CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture);
        }

        string Id(TuningField f)
        {
            string id;
            // Two dots separate section title and path, which keeps these names apart from
            // "tuning.presetName" unless a title or path has its own dot.
            if (!ids.TryGetValue(f, out id)) ids[f] = id = "tuning." + f.Section.Title + "." + f.Path;
            return id;
        }

        void Save()
        {
            try
            {
                // The sanitised name also replaces what the player typed in the name box.
                string n = TuningPresets.SafeName(presetName);
                string path = TuningPresets.Save(TuningPresets.DefaultDirectory, n, TuningRegistry.Sections);
                presetName = n;
                loadedPreset = n;
                // Rescans so the new preset shows up in the Load row.
                RefreshPresets();
                Say("Saved \"" + n + "\" (" + path + ").");
            }
            catch (Exception e) { Say("Not saved: " + e.Message); }
        }

        void Load(string name)
        {
            try
            {
                // A half-typed value is written before the preset, so it cannot land on top of the
                // loaded values afterwards.
                CommitEdit();
                // The names returned here are entries in the preset with no matching field; they
                // are counted and listed in the message.
                var gone = TuningPresets.Load(TuningPresets.DefaultDirectory, name, TuningRegistry.Sections);
                presetName = name;
                loadedPreset = name;
                Say("Loaded \"" + name + "\""
                    + (gone.Count > 0 ? "; " + gone.Count + " value(s) no longer exist: " + string.Join(", ", gone) : "."));
            }
            catch (Exception e) { Say("Not loaded: " + e.Message); }
        }

        void Copy()
        {
            // Writes any value still being typed, so the copied text includes it.
            CommitEdit();
            string text = TuningPresets.ChangesText(TuningRegistry.Sections, loadedPreset);
            // Puts the text on the system clipboard and also logs it.
            GUIUtility.systemCopyBuffer = text;
            Debug.Log("[Tuning] copied:\n" + text);
            Say("Copied to the clipboard: paste it into a message.");
        }

        void Box(Rect r, Color c)
        {
            Color was = GUI.color;
            // Tints the white texture with c, then puts GUI.color back for the controls drawn
            // after it.
            GUI.color = c;
            GUI.DrawTexture(r, white);
            GUI.color = was;
        }
    }
}
