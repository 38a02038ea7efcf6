/*
 * Builds the prompt rows and key places into a PanelList each time it is asked, and paints that
 * list on screen through OnGUI and over each captured still through OffscreenCapture.OverlayTop.
 * Static fields carry timing between calls: when the menu prompts came up, when their content last
 * changed, and when the street HUD row came in or went out. Arrive uses these times to fade and
 * slide each chip into place. Chips and Icons build the same list to summarise its contents, and
 * by doing so they also advance that timing state.
 */
using UnityEngine;
using NorvaLor.Menu;
using NorvaLor.Look;

namespace NorvaLor.Online {
  // The game's own prompt rows, from one model drawn two ways: through OnGUI on
  // screen, and laid over each captured still.
  public sealed class PromptRows : MonoBehaviour {
    public static PromptRows Instance { get; private set; }

    [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot () {
      // Sets nothing up when there is no RunManager or when any of the listed simulation flags is
      // on the command line. Otherwise it sets the four binder flags and creates the component.
      if (RunManager.Instance == null) return;
      string[] cmd = System.Environment.GetCommandLineArgs ();
      string[] sims = { "-tape", "-film", "-riglab", "-autopilot" };
      foreach (string s in sims) if (System.Array.IndexOf (cmd, s) >= 0) return;
      MenuBinder.GamePaintsPrompts = true;
      StreetHudBinder.GamePaintsPrompts = true;
      MenuBinder.GamePaintsKeys = true;
      StreetHudBinder.GamePaintsKeys = true;
      Instance = new GameObject ("Prompts rows").AddComponent<PromptRows> ();
    }

    void OnDestroy () { if (Instance == this) Instance = null; }

    void OnEnable () { OffscreenCapture.OverlayTop += DrawOnStill; }
    void OnDisable () { OffscreenCapture.OverlayTop -= DrawOnStill; }

    void OnGUI () {
      if (Event.current.type != EventType.Repaint) return;
      // In IMGUI a lower depth draws on top, so a negative value places the rows over GUI at
      // higher depths.
      GUI.depth = -890;
      PanelPainter.PaintGui (ListFor (new Vector2 (Screen.width, Screen.height)));
    }

    bool DrawOnStill (Texture2D still) {
      // Returns false without painting when OnlinePanel.Bare is set.
      return !OnlinePanel.Bare &&
        PanelPainter.OntoStill (still, ListFor (new Vector2 (still.width, still.height)));
    }

    // null where there is no font or nothing to paint
    public static PanelList ListFor (Vector2 size) {
      PanelFont font = PanelFont.Get ();
      if (font == null) return null;
      // Every caller shares the static edge times below, so the first call after a change is the
      // one that records its time.
      float now = UiClock.Now;
      PanelList list = new PanelList { State = "prompts" };
      GameFlow flow = GameFlow.Instance;
      if (flow != null && flow.Binder != null && MenuBinder.GamePaintsPrompts) {
        bool up = flow.Binder.PromptsUp;
        if (up && !menuWasUp) menuUpAt = now;
        menuWasUp = up;
        // A change in the arrival count restarts the chip arrival without resetting the row
        // fade-in.
        if (flow.Binder.PromptArrivals != menuArrivals) {
          menuArrivals = flow.Binder.PromptArrivals;
          menuArrivedAt = now;
        }
        if (up) {
          string[] keys, words;
          flow.Binder.CurrentPrompts (out keys, out words);
          Vector2 units = flow.ViewUnits ();
          int first = list.Items.Count;
          Menu (list, keys, words, flow.Binder.PromptFamily, units, size, font);
          // Pixels per view unit, falling back to a 900-unit-high view.
          float sy = units.y > 0f ? size.y / units.y : size.y / 900f;
          Arrive (list, first, now - menuArrivedAt,
            Mathf.Clamp01 ((now - menuUpAt) / MenuShownTime), sy, false);
        }
      }
      StreetHudBinder owner = StreetHudBinder.Current;
      if (owner != null && StreetHudBinder.GamePaintsPrompts) {
        // The HUD row is suppressed while the menu prompts are up.
        bool want = owner.PromptsWanted && !owner.PromptsHidden &&
          !(flow != null && flow.Binder != null && flow.Binder.PromptsUp);
        if (want && !hudWasWanted) hudInAt = now;
        if (!want && hudWasWanted && !owner.PromptsHidden) hudOutAt = now;
        // A hide pushes the out time to minus infinity, which makes fade negative so the row
        // vanishes at once.
        if (owner.PromptsHidden) hudOutAt = float.NegativeInfinity;
        hudWasWanted = want;
        float scale = StreetHudBinder.LayoutScale > 0f ? StreetHudBinder.LayoutScale : 1.2f;
        // Keys are captured only while wanted, so during fade-out the last captured row keeps
        // being drawn. At 0.15 s after going out, fade is 1 - 0.15/0.3 = 0.5.
        if (want) owner.RidingPrompts (out hudKeys, out hudWords);
        // fading back out too; a hide cuts the row at once
        float fade = want ? 1f : 1f - (now - hudOutAt) / HudOutTime;
        if (fade > 0f && hudKeys != null) {
          int first = list.Items.Count;
          Hud (list, hudKeys, hudWords, owner.Family, scale, size, font);
          Arrive (list, first, now - hudInAt, Mathf.Clamp01 (fade), size.y * scale / 1080f, true);
        }
      }
      // keys go in last so they lie over the rows
      StreetHudBinder hud = StreetHudBinder.Current;
      bool shown = StreetHudBinder.FileShown != null && StreetHudBinder.FileShown ();
      float hs = StreetHudBinder.LayoutScale > 0f ? StreetHudBinder.LayoutScale : 1.2f;
      MenuBinder mb = flow != null ? flow.Binder : null;
      bool cards = mb != null && mb.KeysShowing;
      KeyPlaces.AddAll (list, hud, shown, hs, mb, cards,
        mb != null ? flow.ViewUnits () : Vector2.zero, size, font);
      // Returns null rather than an empty list.
      return list.Items.Count > 0 ? list : null;
    }

    // how far a row still sits below its place t seconds into its arrival: eased
    // steps for the choice line, a damped wobble for the menu
    public static float RiseAt (float t, bool hud) {
      // Positive values sit below the final place, since y runs down. The HUD path steps through
      // the levels every MenuShownTime with smoothstep easing: at t=0.15, at=1.5, so the result is
      // the midpoint of -2.608 and 0.4246, about -1.09, and it is 0 from 0.3 s on.
      if (t <= 0f) return RiseFrom;
      if (hud) {
        float[] levels = { RiseFrom, -2.608f, 0.4246f, 0f };
        float at = t / MenuShownTime;
        if (at >= levels.Length - 1) return 0f;
        int i = (int) at;
        float f = at - i;
        f = f * f * (3f - 2f * f);
        return Mathf.Lerp (levels[i], levels[i + 1], f);
      }
      float s = t / MenuRise;
      // The menu path is a decaying cosine over MenuRise. At t=0.1125, s=0.25, so the result is 16
      // · 2^-2.5 · cos π ≈ -2.83, briefly above its place.
      return s >= 1f ? 0f : RiseFrom * Mathf.Pow (2f, -10f * s) * Mathf.Cos (2f * Mathf.PI * s / 0.5f);
    }
    public static float FadeAt (float t, int c, bool hud) {
      // Chip c starts c steps late and fades in over the fade time. For the menu, chip 2 at t=0.1
      // gives (0.1-0.08)/0.04 = 0.5.
      return Mathf.Clamp01 ((t - c * (hud ? HudStep : MenuStep)) / (hud ? HudFadeIn : MenuFadeIn));
    }

    public static void Arrive (PanelList list, int first, float t, float rowAlpha, float u, bool hud) {
      // The chip index advances at each Panel with a negative On. Items before the first such
      // panel count as chip 0, and every later item follows the chip it belongs to.
      int chip = -1;
      for (int i = first; i < list.Items.Count; i++) {
        PanelItem it = list.Items[i];
        if (it.Kind == PanelKind.Panel && it.On < 0) chip++;
        float spin = t - Mathf.Max (0, chip) * (hud ? HudStep : MenuStep);
        float a = FadeAt (t, Mathf.Max (0, chip), hud) * rowAlpha;
        // The offset is rounded to whole pixels and applied to the rect, baseline and ink
        // together, so text stays aligned with its chip.
        float dy = Mathf.Round (RiseAt (spin, hud) * u);
        it.Colour.a = (byte) Mathf.RoundToInt (it.Colour.a * Mathf.Clamp01 (a));
        it.R.y += dy;
        it.Baseline += dy;
        it.Ink.y += dy;
        // The changed item is stored back at its index.
        list.Items[i] = it;
      }
    }

    // the number of chips, key places left out
    public static int Chips (Vector2 size) {
      PanelList list = ListFor (size);
      int n = 0;
      // Slot -4 marks key places, so those are left out.
      if (list != null) foreach (PanelItem it in list.Items) if (it.Kind == PanelKind.Panel && it.Slot != -4) n++;
      return n;
    }

    // the icons as shape:detail, space-separated, or "none"
    public static string Icons (Vector2 size) { return Icons (size, false); }
    public static string Icons (Vector2 size, bool keyPlaces) {
      PanelList list = ListFor (size);
      if (list == null) return "none";
      System.Text.StringBuilder sb = new System.Text.StringBuilder ();
      // Only icons whose key-place state matches keyPlaces are listed.
      foreach (PanelItem it in list.Items) if (it.Kind == PanelKind.Icon && (it.Slot == -4) == keyPlaces) {
        if (sb.Length > 0) sb.Append (' ');
        sb.Append (it.Shape);
        if (it.Shape == IconShape.Face) sb.Append (':').Append (it.Sign != FaceSign.Word ? it.Sign.ToString () : it.Text);
        else if (it.Shape == IconShape.ArrowCap || it.Shape == IconShape.Dpad) sb.Append (':').Append (it.Dir);
        else if (it.Text.Length > 0) sb.Append (':').Append (it.Text);
      }
      return sb.Length > 0 ? sb.ToString () : "none";
    }

    public const float MenuStep = 0.04f, MenuFadeIn = 0.04f, MenuRise = 0.45f;
    public const float MenuShownTime = 0.1f;
    public const float MenuChipHigh = 36f;
    public const float MenuWordPx = 20f;
    public const float MenuGap = 8f;

    public const float HudStep = 0.05f, HudFadeIn = 0.04f, HudRise = 0.3f;
    public const float HudOutTime = 0.3f;
    public const float RiseFrom = 16f;

    static bool menuWasUp, hudWasWanted;
    static string[] hudKeys, hudWords;
    static int menuArrivals = -1;
    static float menuUpAt = float.NegativeInfinity;
    static float menuArrivedAt = float.NegativeInfinity;
    static float hudInAt = float.NegativeInfinity, hudOutAt = float.NegativeInfinity;

    public static Rect Menu (PanelList list, string[] keys, string[] words, ControlFamily f,
        Vector2 units, Vector2 size, IPanelMeasure m) {
      // Without view units, the view is taken as 900 units high with a width matching the aspect.
      // At 1920×1080 that gives 1600×900 and u=1.2, so the area runs from x=115.2 to x=1804.8 and
      // from y=0 to y=1015.2.
      float ratio = size.x / Mathf.Max (1f, size.y);
      if (!(units.y > 0f)) units = new Vector2 (ratio * 900f, 900f);
      float u = size.y / units.y;
      Rect area = Rect.MinMaxRect (96f * u, 0f, size.x - 96f * u, size.y - 54f * u);
      float px = MenuWordPx * m.Cap (200) / 200f;
      return PanelBuild.PromptRow (list, keys, words, f, area, u, MenuChipHigh, px, MenuGap, m);
    }

    public static Rect Hud (PanelList list, string[] keys, string[] words, ControlFamily f,
        float scale, Vector2 size, IPanelMeasure m) {
      // At 1080 pixels high and a scale of 1.2, u is 1.2, and sizes are given in 1080-line units.
      float u = size.y * scale / 1080f;
      Rect area = Rect.MinMaxRect (96f * u, 0f, size.x - 96f * u, size.y - 54f * u);
      return PanelBuild.PromptRow (list, keys, words, f, area, u, 32.5f, 12.9f, 11f, m);
    }
  }
}
