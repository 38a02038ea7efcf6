/*
 * Makes two HUDs, one per local player, when a LocalSession begins. Each has its own StreetHudFeed
 * and StreetHudBinder and draws on its own RiveSurface sized to that player's camera viewport.
 * While it is alive it disables the solo Rive HUD and the older Hud and overrides
 * StreetHudBinder's static flags, and OnDestroy restores them. LateUpdate advances both binders
 * and surfaces, resizes when the picture size changes, and hides the canvases once the session
 * completes. Decorations builds the round and pause panels that OnGUI paints and other code
 * inspects.
 */
using NorvaLor.Online;
using NorvaLor.RiveUI;
using UnityEngine;

namespace NorvaLor.Local {
/// <summary>Two completely independent session-scoped HUD instances</summary>
[DefaultExecutionOrder(955)]
public sealed class LocalHud : MonoBehaviour {
  public static LocalHud Current { get; private set; }
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
  static void Boot() {
    // Removing first keeps one handler even if Boot runs more than once.
    LocalSession.Began -= Begin;
    LocalSession.Began += Begin;
  }
  /// <summary>
  /// session is assigned before Init because Init reads its players and cameras.
  /// </summary>
  static void Begin(LocalSession s) {
    Current = new GameObject("Local Rive HUDs").AddComponent<LocalHud>();
    Current.session = s; Current.Init();
  }
  LocalSession session;
  readonly RiveSurface[] surfaces = new RiveSurface[2];
  readonly StreetHudFeed[] feeds = new StreetHudFeed[2];
  readonly StreetHudBinder[] binders = new StreetHudBinder[2];
  RiveStreetHud solo;
  Hud oldHud;
  bool oldHudEnabled;
  bool oldKeys, oldPrompts;
  int width, height;
  System.Func<bool> previousRound;

  public bool CanvasVisible { get {
    return (surfaces[0]?.Canvas != null && surfaces[0].Canvas.enabled) ||
           (surfaces[1]?.Canvas != null && surfaces[1].Canvas.enabled);
  } }
  /// <summary>
  /// Each surface root must match the window size scaled by its viewport within 1 pixel. With a
  /// 0.5-wide viewport in a 1920-wide window, the width must be 959 to 961.
  /// </summary>
  public bool WindowSized { get {
    if (!Ready || session == null) return false;
    for (int i = 0; i < 2; i++) {
      if (surfaces[i].Canvas == null || !(surfaces[i].Root.transform is RectTransform r)) return false;
      var viewport = session.Cameras[i].rect;
      if (Mathf.Abs(r.rect.width - LocalMenuLayout.WindowSize.x * viewport.width) > 1 ||
          Mathf.Abs(r.rect.height - LocalMenuLayout.WindowSize.y * viewport.height) > 1) return false;
    }
    return true;
  } }
  public bool Ready => surfaces[0] != null && surfaces[1] != null;
  public int ShownScore(int player) {
    return feeds[player].Model.ScoreShown(UiClock.Now);
  }
  void Init() {
    solo = RiveStreetHud.Instance;
    if (solo != null) { solo.enabled = false; solo.Layer.Visible = false; }
    oldHud = FindAnyObjectByType<Hud>();
    if (oldHud != null) { oldHudEnabled = oldHud.enabled; oldHud.enabled = false; }
    // Previous static values are kept so OnDestroy can put them back.
    previousRound = StreetHudBinder.OnlineRound;
    StreetHudBinder.OnlineRound = static () => true;
    oldKeys = StreetHudBinder.GamePaintsKeys; oldPrompts = StreetHudBinder.GamePaintsPrompts;
    StreetHudBinder.GamePaintsKeys = StreetHudBinder.GamePaintsPrompts = false;
    byte[] file = RiveSurface.ReadFile("hud.riv", out var why);
    if (file == null) throw new System.InvalidOperationException("local HUD: " + why);
    for (int i = 0; i < 2; i++) {
      var feedObject = new GameObject("Player " + (i + 1) + " HUD feed");
      // The object stays inactive while its fields are wired, so the feed's enable-time code runs
      // only after run, rider, input and tracker are set.
      feedObject.SetActive(false);
      feedObject.transform.SetParent(transform);
      var feed = feedObject.AddComponent<StreetHudFeed>();
      var owner = session.Players[i];
      feed.run = owner; feed.rider = owner.rider; feed.input = owner.input;
      feed.tracker = owner.tracker; feeds[i] = feed; feedObject.SetActive(true);
      // The initial size is replaced by Resize once both surfaces exist.
      var surface = RiveSurface.Create("LocalHud" + i, new Vector2Int(756, 982));
      if (surface == null || !surface.Load(file, "local player " + (i + 1)))
        throw new System.InvalidOperationException("local HUD could not load");
      surface.DrawInTick = true;
      surfaces[i] = surface;
      var previous = StreetHudBinder.Current;
      binders[i] = new StreetHudBinder(feed.Model, feed.Keys,
        new RiveHudSink(RiveBinding.For(surface), surface.Artboard.DefaultViewModel.Properties,
                        "HUD file"));
      // Constructing an independent sink registers it as Current, restore the
      // existing free-ride registration immediately.
      typeof(StreetHudBinder).GetProperty(nameof(StreetHudBinder.Current)).SetValue(null, previous);
      // Outside batch mode the surface is shown on screen. In batch mode it is mounted only when
      // -localWindowProof is on the command line.
      if (!Application.isBatchMode) surface.ShowOnScreen(110);
      else if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                                    "-localWindowProof") >= 0)
        LocalWindowProof.Mount(surface, 110);
    }
    // When the session ends, Stop hides both canvases and destroys this object, which triggers
    // OnDestroy's restoring.
    LocalSession.Ended += Stop;
    Resize();
    Debug.Log("[Local] FACT HUD instances=2 file=hud.riv independent scorers");
  }
  void Resize() {
    width = session.PictureSize.x; height = session.PictureSize.y;
    for (int i = 0; i < 2; i++) {
      var viewport = session.Cameras[i].rect;
      // Pixel size is the picture size times the viewport fraction, rounded; a 1920x1080 picture
      // with a half-width viewport gives 960x1080.
      surfaces[i].SetSize(new Vector2Int(Mathf.RoundToInt(width * viewport.width),
                                         Mathf.RoundToInt(height * viewport.height)));
      if (surfaces[i].Root.transform is RectTransform r && surfaces[i].Canvas != null) {
        // Anchors to the viewport with zero offsets, so the canvas rect covers exactly that
        // player's part of the screen.
        r.anchorMin = viewport.min; r.anchorMax = viewport.max;
        r.offsetMin = r.offsetMax = Vector2.zero;
      }
    }
  }
  void LateUpdate() {
    if (session == null || !Ready) return;
    if (width != session.PictureSize.x || height != session.PictureSize.y) Resize();
    for (int i = 0; i < 2; i++) {
      feeds[i].Keys.SetFamily(ControlFamilyReader.FamilyOf(
        session.Players[i].input.LocalDevice));
      binders[i].Frame(UiClock.Now, 0f);
      // Changes only when the state is wrong: visible while running, hidden once complete. Showing
      // again forces a canvas update.
      if (surfaces[i].Canvas != null && surfaces[i].Canvas.enabled == session.Complete) {
        surfaces[i].Canvas.enabled = !session.Complete;
        if (!session.Complete) Canvas.ForceUpdateCanvases();
      }
      surfaces[i].Tick(UiClock.Step());
    }
    if (solo != null) solo.Layer.Visible = false;
  }
  public void Overlay(int player, Texture2D picture) {
    // HUD ink is copied onto captures only while the session runs.
    if (session != null && !session.Complete) surfaces[player].OverlayOnto(picture, false);
  }
  public PanelList Decorations(Vector2 size) {
    if (session == null) return null;
    var panels = LocalRoundLayout.Build(size, new[] {session.Outcome(0), session.Outcome(1)},
                                        session.Complete, session.Result,
                                        ControlFamilyReader.FamilyOf(
                                          session.Players[0].input.LocalDevice),
                                        PanelFont.Get(), session.Paused,
                                        session.StreetTitle);
    if (session.Paused) LocalPauseLayout.Add(panels, size, session.PauseMenu.Focus,
                                             PanelFont.Get());
    return panels;
  }
  void OnGUI() {
    PanelPainter.PaintGui(Decorations(LocalMenuLayout.WindowSize));
  }
  void Stop() {
    foreach (var surface in surfaces)
      if (surface?.Canvas != null) surface.Canvas.enabled = false;
    Destroy(gameObject);
  }
  void OnDestroy() {
    LocalSession.Ended -= Stop;
    foreach (var surface in surfaces) surface?.Dispose();
    StreetHudBinder.OnlineRound = previousRound;
    StreetHudBinder.GamePaintsKeys = oldKeys;
    StreetHudBinder.GamePaintsPrompts = oldPrompts;
    if (solo != null) {
      solo.enabled = true;
      // Solo visibility is worked out again from the run manager rather than restored from a saved
      // value.
      solo.Layer.Visible = RunManager.Instance != null && !RunManager.Instance.Held &&
                           !solo.Tuning.oldHud;
    }
    if (oldHud != null) oldHud.enabled = oldHudEnabled;
    // Clears Current only if no newer instance has replaced it.
    if (Current == this) Current = null;
  }
}
}
