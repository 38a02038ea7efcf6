using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using NorvaLor.Look;
using Rive;
using File = System.IO.File;
using UnityEngine;
using UnityEngine.UI;

namespace NorvaLor.RiveUI
{
    /// <summary>The Rive HUD's tuning section.</summary>
    [Serializable]
    public sealed class HudTuning
    {
        /// <summary>Whether the old HUD draws instead. The Rive layout stops drawing meanwhile, held rather than stopped.</summary>
        public bool oldHud;

        /// <summary>How big the HUD is, as a percentage of the layout's own size: 120 is the default. The menu's HUD size reads and writes this same number.</summary>
        public float hudSize = DefaultSize;

        /// <summary>The HUD's size's default.</summary>
        public const float DefaultSize = 120f;

        /// <summary>The HUD's size's boundaries in the menu's size slider: eighty to a hundred and fifty per cent.</summary>
        public const float MinSize = 80f;
        public const float MaxSize = 150f;

        /// <summary>The game's whole interface's glow: its four colours (left to right) and its amount. It is the same glow in the menu.</summary>
        [Header("Glow (menu and HUD)")]
        public Color32 glow1 = TuningField.Unpack(0xFFFF2D95);
        public Color32 glow2 = TuningField.Unpack(0xFFFF6A00);
        public Color32 glow3 = TuningField.Unpack(0xFFFFE500);
        public Color32 glow4 = TuningField.Unpack(0xFF19D3FF);

        /// <summary>The glow's whole amount of light, zero to one.</summary>
        public float glowAmount;

        /// <summary>Carries the tuning's glow onto the interface's own and reports whether anything changed.</summary>
        public bool ApplyGlow()
        {
            uint g1 = TuningField.Pack(glow1), g2 = TuningField.Pack(glow2);
            uint g3 = TuningField.Pack(glow3), g4 = TuningField.Pack(glow4);
            // The old amount is read before the writes below, so the return value can compare the
            // stored amount against it.
            float amount = InterfaceGlow.Amount;
            // This comparison must run before the four writes, or it would always find no change.
            bool moved = g1 != InterfaceGlow.Glow1 || g2 != InterfaceGlow.Glow2
                           || g3 != InterfaceGlow.Glow3 || g4 != InterfaceGlow.Glow4;
            InterfaceGlow.Glow1 = g1;
            InterfaceGlow.Glow2 = g2;
            InterfaceGlow.Glow3 = g3;
            InterfaceGlow.Glow4 = g4;
            InterfaceGlow.Amount = glowAmount;
            return moved || InterfaceGlow.Amount != amount;
        }
    }

    /// <summary>
    /// The Rive HUD: a Rive layer renders the bar along the screen's bottom and its key boxes, and
    /// this component drives it, each frame handing its model the values the game's feed or the
    /// storyboard supply. The tuning's Old HUD field puts the old bar's drawing back and has the
    /// Rive layer let off drawing.
    /// </summary>
    [DefaultExecutionOrder(RiveStreetHud.Order)]
    public sealed class RiveStreetHud : MonoBehaviour
    {
        /// <summary>
        /// Its order among the game's Late calls.
        /// </summary>
        public const int Order = 950;

        /// <summary>
        /// The tuning section's title, also the lookup key -tuningShow names.
        /// </summary>
        public const string TuningTitle = "HUD";

        /// <summary>The tuning's fields.</summary>
        public HudTuning Tuning { get; } = new HudTuning();

        /// <summary>What hudSize was last applied as: NaN the first time.</summary>
        private float appliedSize = float.NaN;

        /// <summary>
        /// One live; this is it, so that the menu's HUD settings hook can reach it.
        /// </summary>
        public static RiveStreetHud Instance { get; private set; }

        /// <summary>
        /// The layer over the HUD's layout.
        /// </summary>
        public RiveHudLayer Layer { get; private set; }

        /// <summary>
        /// The game-driven feed; null while the storyboard drives.
        /// </summary>
        public StreetHudFeed Feed { get; private set; }

        /// <summary>
        /// The scripted feed; null when the game drives.
        /// </summary>
        public StreetHudStoryboard Storyboard { get; private set; }

        /// <summary>Where the feed's values go each frame.</summary>
        public StreetHudBinder Binder { get; private set; }

        /// <summary>
        /// The sink over the layout's inputs, what the binder fires into.
        /// </summary>
        public RiveHudSink Sink { get; private set; }

        /// <summary>
        /// What the binder sent, kept for the storyboard's sent.txt; null when the game drives.
        /// </summary>
        public HudRecordingSink Sent { get; private set; }

        /// <summary>
        /// While the tuning panel covers the bar's left: the part of it the panel covers, in artboard units.
        /// </summary>
        public float LeftInset { get; private set; }

        /// <summary>
        /// How many frames the Rive HUD has advanced.
        /// </summary>
        public int Frames { get; private set; }

        /// <summary>
        /// Raised before a frame advances, with the frame's index.
        /// </summary>
        public event Action<int> BeforeAdvance;

        private TuningSection section;

        /// <summary>Whether the Rive layout is meant to draw, per the tuning's Old HUD field.</summary>
        private bool showing;

        /// <summary>Whether the run's hold keeps the layout from drawing.</summary>
        private bool heldHidden;

        /// <summary>
        /// Starts the HUD on the given layer with its feed; on failure the old HUD stays.
        /// </summary>
        public static RiveStreetHud Begin(RiveHudLayer layer, bool storyboard, string[] args)
        {
            // A second call returns the live HUD and ignores its layer, storyboard flag and args.
            if (Instance != null)
                return Instance;
            try
            {
                RiveStreetHud hud = layer.gameObject.AddComponent<RiveStreetHud>();
                hud.Layer = layer;
                hud.Init(storyboard, args);
                return hud;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[HUD] the Rive HUD did not start (" + ex.GetType().Name + ": " + ex.Message +
                                 "); the old HUD stays");
                // The old HUD draws again. Destroying the layer's object also removes this
                // component.
                Hud.RiveHudUp = false;
                if (layer != null)
                    Destroy(layer.gameObject);
                return null;
            }
        }

        /// <summary>
        /// shotFrames and shotNames run in parallel by index.
        /// </summary>
        private readonly List<int> shotFrames = new List<int>();
        private readonly List<string> shotNames = new List<string>();
        private OffscreenCapture capture;
        private Vector2Int stillSize;

        private void Init(bool storyboard, string[] args)
        {
            // Instance is set before anything can throw. If Init fails, Begin destroys the layer's
            // object, and OnDestroy clears Instance again.
            Instance = this;
            Layer.Driven = true;
            Layer.Surface.DrawInTick = true;
            Sink = RiveHudSink.For(Layer);
            // This reads false while the old HUD draws or the run holds.
            StreetHudBinder.FileShown = () => Layer != null && Layer.Visible;
            IHudSink sink = Sink;
            if (storyboard)
            {
                Storyboard = new StreetHudStoryboard();
                Sent = new HudRecordingSink();
                // Every set and fire reaches both the layout and the recording that sent.txt is
                // written from.
                sink = new HudTeeSink(Sink, Sent);
                Binder = new StreetHudBinder(Storyboard.Model, Storyboard.Keys, sink);
                ConfigureStoryboard(args);
            }
            else
            {
                Feed = gameObject.AddComponent<StreetHudFeed>();
                Binder = new StreetHudBinder(Feed.Model, Feed.Keys, sink);
            }
            // The menu's HUD settings reach this tuning's two fields through these hooks.
            NorvaLor.Menu.HudSettingsHook.GetSize = () => Tuning.hudSize;
            // Both setters call Apply, so a menu change shows at once.
            NorvaLor.Menu.HudSettingsHook.SetSize = v => { Tuning.hudSize = v; Apply(); };
            NorvaLor.Menu.HudSettingsHook.GetOld = () => Tuning.oldHud;
            NorvaLor.Menu.HudSettingsHook.SetOld = v => { Tuning.oldHud = v; Apply(); };
            bool keyBoxes = KeyBoxes.Supported(Sink, true);
            bool pauseKeys = keyBoxes && KeyBoxes.PauseSupported(Sink);
            // Five names each are taken off for the key boxes and the pause's keys, so the count
            // covers only the contract. For example, Found 40 with both present logs 30.
            Debug.Log("[HUD] the Rive HUD is up: " + Layer.FileName + ", " +
                      (Sink.Found - (keyBoxes ? 5 : 0) - (pauseKeys ? 5 : 0)) + " of " +
                      StreetHudBinder.Names.Count + " of the contract's names in the file" +
                      (Sink.MissingNames.Count > 0 ? " (" + Sink.MissingNames.Count + " missing)" : "") +
                      (keyBoxes ? "; the key boxes: yes (the game paints the keys)"
                                : "; the key boxes: none (the file draws its key words)") +
                      (pauseKeys ? "; the pause's keys: yes" : "") +
                      (storyboard ? ", driven by the storyboard" : ", driven by the game") +
                      "; the old HUD draws only its debug line");
            Show(true);
        }

        private void Start()
        {
            // Registration must come before ApplyScriptedArgs, which needs section. Apply runs
            // last so values from -tuningSet are in force on the first apply.
            section = TuningRegistry.Register(Tuning, TuningTitle, TuningHints, true, _ => Apply());
            ApplyScriptedArgs();
            Apply();
        }

        /// <summary>
        /// Carries the tuning's size, glow and old-HUD switch onto what is drawn.
        /// </summary>
        private void Apply()
        {
            // This range is wider than the slider's 80 to 150, so a value set from the command
            // line can reach 50 or 200 but nothing past that. At 120, ScaleFactor is 1.2.
            float size = Mathf.Clamp(Tuning.hudSize, 50f, 200f);
            if (size != appliedSize)
            {
                // appliedSize starts as NaN, and NaN never equals a size, so the first Apply
                // always sets the scale.
                bool first = float.IsNaN(appliedSize);
                appliedSize = size;
                Layer.ScaleFactor = size / 100f;
                StreetHudBinder.LayoutScale = Layer.ScaleFactor;
                // First applied only off the default: the line is news when it is in force, not when
                // the default 120 % simply carries.
                if (!first || size != 120f)
                    Debug.Log("[HUD] HUD size " + size.ToString("0.#", CultureInfo.InvariantCulture) + " %: " +
                              "the Rive layout's scale is now " +
                              Layer.ScaleFactor.ToString("0.###", CultureInfo.InvariantCulture));
            }
            if (Tuning.ApplyGlow())
                Debug.Log("[HUD] the interface's glow (menu and HUD): " + InterfaceGlow.Describe());
            bool rive = !Tuning.oldHud;
            if (rive != showing)
            {
                Show(rive);
                Debug.Log(rive ? "[HUD] the Rive HUD is back (tuning: Old HUD off)"
                               : "[HUD] the old HUD (tuning: Old HUD on)");
            }
        }

        /// <summary>
        /// Stops or resumes the layout's drawing with the switch.
        /// </summary>
        private void Show(bool on)
        {
            showing = on;
            // Drawing needs both the switch on and no hold.
            Layer.Visible = on && !heldHidden;
            Hud.RiveHudUp = on;
        }

        // The storyboard's stills: PNGs at the chosen times and, with -record, every frame as a JPG.
        private void ConfigureStoryboard(string[] args)
        {
            // The default is the persistent data path's "autopilot" folder; "hudStoryboard" goes
            // under either.
            string output = Arg(args, "-autopilotOut") ??
                            Path.Combine(Application.persistentDataPath, "autopilot");
            storyDir = Path.Combine(Path.GetFullPath(output), "hudStoryboard");
            Directory.CreateDirectory(storyDir);
            foreach (float t in ParseShots(args))
            {
                // At 60 frames a second, 2.6 s becomes frame 156. The name keeps one to three
                // decimals, so 1 becomes "t_1.0".
                shotFrames.Add(Mathf.RoundToInt(t * 60f));
                shotNames.Add("t_" + t.ToString("0.0##", CultureInfo.InvariantCulture));
            }
            storyRecord = Array.IndexOf(args, "-record") >= 0;
            stillSize = RiveBoot.StillSize(args);
            StartCoroutine(StoryboardStills());
            Debug.Log("[HUD] storyboard: " + shotFrames.Count + " stills" + (storyRecord ? " and every frame" : "") +
                      " into " + storyDir);
        }

        /// <summary>
        /// The storyboard's output folder this run, null while no storyboard runs.
        /// </summary>
        private string storyDir;

        /// <summary>
        /// Whether the storyboard writes every frame, not only the stills.
        /// </summary>
        private bool storyRecord;

        private static string Arg(string[] args, string flag)
        {
            int i = Array.IndexOf(args, flag);
            // This returns null when the flag is missing, is last, or is followed by another flag.
            // So a value that starts with "-" cannot be passed.
            return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal) ? args[i + 1] : null;
        }

        /// <summary>
        /// The storyboard's default shot timestamps, in seconds.
        /// </summary>
        public static readonly float[] DefaultShots =
            { 1f, 2.6f, 3.5f, 4f, 4.1f, 5.5f, 5.6f, 6.3f, 8f, 8.1f, 8.7f, 9.8f, 9.9f, 10.2f, 10.6f,
              12.4f, 13.2f, 14.4f, 14.5f, 14.7f, 15.2f, 15.4f, 17.9f, 18.4f, 18.8f, 19.8f };

        /// <summary>
        /// The tuning section's field labels, units and ranges.
        /// </summary>
        public static readonly Dictionary<string, TuningHint> TuningHints = new Dictionary<string, TuningHint>
        {
            { "oldHud", new TuningHint("Old HUD", "", 0f, 1f) },
            { "hudSize", new TuningHint("HUD size", "%", 80f, 150f) },
            { "glow1", new TuningHint("Glow colour 1 (left)", "", float.NaN, float.NaN) },
            { "glow2", new TuningHint("Glow colour 2", "", float.NaN, float.NaN) },
            { "glow3", new TuningHint("Glow colour 3", "", float.NaN, float.NaN) },
            { "glow4", new TuningHint("Glow colour 4 (right)", "", float.NaN, float.NaN) },
            { "glowAmount", new TuningHint("Glow amount", "", 0f, 1f) },
        };

        /// <summary>
        /// The storyboard's shot timestamps out of args: the seconds listed after -hudStoryboardShots,
        /// else the default list; timestamps past 22.5 seconds are dropped.
        /// </summary>
        public static List<float> ParseShots(string[] args)
        {
            List<float> shots = new List<float>();
            int i = Array.IndexOf(args, "-hudStoryboardShots");
            if (i < 0)
            {
                shots.AddRange(DefaultShots);
                return shots;
            }
            for (int j = i + 1; j < args.Length; j++)
            {
                // A token starting with "-" ends the list unless it reads as a number. So "-1"
                // stays in the list but is then dropped by the range check. If the flag is given
                // but no time survives, there are no stills rather than the defaults.
                if (args[j].StartsWith("-", StringComparison.Ordinal) && !float.TryParse(args[j], NumberStyles.Float,
                                                              CultureInfo.InvariantCulture, out _))
                    break;
                foreach (string part in args[j].Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out float t) &&
                        t >= 0f && t <= 22.5f)
                        shots.Add(t);
            }
            return shots;
        }

        private IEnumerator StoryboardStills()
        {
            // Stills are taken at the end of the frame, after LateUpdate has stepped the
            // storyboard and advanced the layout.
            var endOfFrame = new WaitForEndOfFrame();
            do
            {
                yield return endOfFrame;
                if (Storyboard == null)
                    yield break;
                int frame = Storyboard.FrameIndex;
                Camera render = Camera.main;
                // A frame index below zero, or no main camera, takes no still that frame.
                if (frame >= 0 && render != null)
                {
                    // Two timestamps can round to the same frame: 4.1 and 4.105 both give frame
                    // 246. Each taken entry is set to -1 so it is never shot twice, and the next
                    // match on this frame still gets its own file.
                    int due = shotFrames.IndexOf(frame);
                    if (due >= 0 || storyRecord)
                    {
                        // The capture is made only once a still or frame is first due. OnDestroy
                        // disposes of it.
                        if (capture == null)
                            capture = new OffscreenCapture(stillSize.x, stillSize.y);
                        while (due >= 0)
                        {
                            capture.RenderPng(render, Path.Combine(storyDir, shotNames[due] + ".png"), true);
                            shotFrames[due] = -1;
                            due = shotFrames.IndexOf(frame);
                        }
                        if (storyRecord)
                            File.WriteAllBytes(Path.Combine(storyDir, "frame_" + frame.ToString("00000") + ".jpg"),
                                capture.Render(render, true).EncodeToJPG(90));
                    }
                }
            } while (!Storyboard.Done);
            // FrameIndex is zero-based, so the count is one more.
            WriteSent(Sent, Storyboard.FrameIndex + 1, storyDir);
        }

        /// <summary>
        /// Plays the storyboard into a plain recording with no Rive HUD and no stills, and writes its sent.txt.
        /// </summary>
        public static void RecordOnly(string[] args)
        {
            string output = Path.Combine(Path.GetFullPath(Arg(args, "-autopilotOut") ??
                                                          Path.Combine(Application.persistentDataPath, "autopilot")),
                                         "hudStoryboard");
            Directory.CreateDirectory(output);
            var sent = new HudRecordingSink();
            StreetHudStoryboard run = StreetHudStoryboard.Record(sent);
            Debug.Log("[HUD] storyboard with no Rive HUD: played into a recording only, no stills");
            WriteSent(sent, run.FrameIndex + 1, output);
        }

        private static void WriteSent(HudRecordingSink sent, int frames, string dir)
        {
            string path = Path.Combine(dir, "sent.txt");
            try
            {
                // The file is overwritten, and written in UTF-8 without a byte-order mark.
                using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
                    sent.WriteTimeline(writer);
                int fires = 0;
                foreach (HudRecordingSink.Entry entry in sent.Entries)
                    if (entry.IsFire)
                        fires++;
                Debug.Log("[HUD] storyboard done: " + sent.Entries.Count + " sets and fires sent (" + fires +
                          " fires) over " + frames + " frames, written to " + path);
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the run carries on.
                Debug.LogWarning("[HUD] storyboard's sent.txt not written: " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            // A HUD that was never the live one leaves Instance alone.
            if (Instance == this) Instance = null;
            // Unregister only if Start registered the section.
            if (section != null)
                TuningRegistry.Unregister(TuningTitle);
            Hud.RiveHudUp = false;
            capture?.Dispose();
        }

        private void LateUpdate()
        {
            if (Layer == null || Layer.Surface == null)
                return;
            // While the run holds, the Rive layout holds too (its drawing stands down).
            bool hold = Storyboard == null && RunManager.Instance != null && RunManager.Instance.Held;
            // Visible changes only when the hold flips, so a hold never overrides the Old HUD
            // switch.
            if (hold != heldHidden)
            {
                heldHidden = hold;
                Layer.Visible = showing && !hold;
            }
            float dt;
            // While the tuning panel draws, the bar's chains reflow around the width it covers.
            float left = LeftInset =
                TuningPanelView.Shown ? InsetUnits(TuningPanelView.CoverRight(ImguiWidth()), Layer.ArtboardHeight,
                                                   Layer.ScaleFactor) : 0f;
            int budget = StreetHudText.ChainBudget(
                ArtboardWidthUnits(Screen.width, Screen.height, Layer.ArtboardHeight, Layer.ScaleFactor),
                left);
            if (Feed != null)
            {
                Feed.Model.ChainBudget = budget;
            }
            if (Storyboard != null)
            {
                Storyboard.Model.ChainBudget = budget;
            }
            if (Storyboard != null)
            {
                if (!Storyboard.Done)
                {
                    Storyboard.Step();
                    Sent.Now = Storyboard.Now;
                    Sent.Frame = Storyboard.FrameIndex;
                    // Once the storyboard is done nothing more is bound, but the layout keeps
                    // advancing at 1/60.
                    Binder.Frame(Storyboard.Now, left);
                }
                // The storyboard advances by exactly one frame each time, the first at zero.
                dt = Storyboard.FrameIndex <= 0 ? 0f : 1f / 60f;
            }
            else
            {
                // Now is read before Step moves the clock on.
                float now = UiClock.Now;
                Binder.Frame(now, left);
                dt = UiClock.Step();
            }
            // Listeners get the count before it is incremented, so the first frame is 0.
            BeforeAdvance?.Invoke(Frames);
            Layer.Advance(dt);
            Frames++;
        }

        /// <summary>How wide ImGui's surface is in points: the screen's width over its height's scale
        /// against 1080.</summary>
        private static float ImguiWidth()
        {
            // A zero height falls back to 1080 so the division stays finite. At 2560×1440 the
            // scale is 1.333 and the width is 1920 points.
            float height = Screen.height > 0 ? Screen.height : 1080f;
            return Screen.width / (height / 1080f);
        }

        /// <summary>The width of the artboard in units for the given screen, its height in units and the
        /// layout's scale.</summary>
        public static float ArtboardWidthUnits(float screenWidth, float screenHeight, float artboardHeight, float scale)
        {
            // !(x > 0) also catches NaN. At 1920×1080 with an artboard height of 1080 and a scale
            // of 1.2, the width is 1600 units.
            if (!(screenWidth > 0) || !(screenHeight > 0)) return 0f;
            if (!(artboardHeight > 0)) artboardHeight = 1080f;
            if (!(scale > 0)) scale = 1f;
            return screenWidth / screenHeight * artboardHeight / scale;
        }

        /// <summary>The covered strip of ImGui's width, in ImGui points, in artboard units at the
        /// layout's scale.</summary>
        public static float InsetUnits(float coverUnits, float artboardHeight, float scale)
        {
            if (!(artboardHeight > 0)) artboardHeight = 1080f;
            if (!(scale > 0)) scale = 1f;
            // A 300-point strip on a 1080 artboard at scale 1.2 is 250 units.
            return coverUnits * (artboardHeight / 1080f) / scale;
        }

        private void ApplyScriptedArgs()
        {
            if (section == null)
                return;
            // This reads the process's own command line, not the args given to Begin.
            string[] argv = Environment.GetCommandLineArgs();
            int show = Array.IndexOf(argv, "-tuningShow");
            if (show >= 0)
            {
                // With no list after it, -tuningShow unfolds every section. Names are matched
                // ignoring case.
                string[] which = show + 1 < argv.Length && !argv[show + 1].StartsWith("-", StringComparison.Ordinal)
                    ? argv[show + 1].Split(',') : new[] { "all" };
                foreach (string s in which)
                    if (s == "all" || string.Equals(s, TuningTitle, StringComparison.OrdinalIgnoreCase))
                        section.Folded = false;
            }
            int pairs = Array.IndexOf(argv, "-tuningSet");
            if (pairs < 0 || pairs + 1 >= argv.Length)
                return;
            foreach (string pair in argv[pairs + 1].Split(','))
            {
                int equals = pair.IndexOf('=');
                // This skips pairs with no '=' or with an empty name.
                if (equals <= 0) continue;
                string path = pair.Substring(0, equals).Trim();
                // Only "HUD."-prefixed paths belong here, matched case-sensitively; other sections
                // handle the rest.
                if (!path.StartsWith(TuningTitle + ".", StringComparison.Ordinal))
                    continue;
                TuningField field = TuningRegistry.FindField(path);
                if (field == null)
                {
                    Debug.Log("[Tuning] -tuningSet: no field " + path);
                    continue;
                }
                string before = field.Text;
                if (!field.SetText(pair.Substring(equals + 1), true))
                {
                    Debug.Log("[Tuning] -tuningSet: unreadable " + pair);
                    continue;
                }
                Debug.Log("[Tuning] -tuningSet " + path + " " + before + " -> " + field.Text);
            }
        }
    }
}
