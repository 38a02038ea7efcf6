/*
 * Runs the game's front end: a load-time hook decides whether a menu is shown, and if so adds one
 * GameFlow object that holds the RunManager's run while any screen is up. Start reads the command
 * line, picks a view, reads the save and builds the model, stage, binder, tape shelf, station
 * store and home entries, in that order. Each Update either reads input into Model.Step and then
 * Sync, which turns the model's request counters into wipes, camera shots, wardrobe changes and
 * switches to riding, the station or the shop, or, while riding, WatchRun, which tracks tricks and
 * files results when the run reaches its results. Static hooks set elsewhere (keys taken, veiled,
 * online session and round) gate input and change how streets, intros and results are handled.
 * Three capture coroutines drive the same model through scripted presses, write stills and text
 * checks, then quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Career;
using NorvaLor.Feedback;
using NorvaLor.Film.Intro;
using NorvaLor.Local;
using NorvaLor.Look;
using NorvaLor.Places;
using NorvaLor.Scenes;
using NorvaLor.Station;
using NorvaLor.Station.Walk;
using NorvaLor.Shop;
using NorvaLor.Tapes;
using UnityEngine;
using UnityEngine.InputSystem;
using Debug = UnityEngine.Debug;

namespace NorvaLor.Menu {
/// <summary>
/// The game's flow. A run begins held while the menu is showing; RIDE equips
/// the confirmed outfit, releases the run and rebuilds the rig. The way down
/// to the station, the shop, the tapes, the career screen and the online
/// start are all driven from here.
/// </summary>
[DefaultExecutionOrder(10)]
public sealed partial class GameFlow : MonoBehaviour {
  /// <summary>
  /// Tape words: passed to Tape, which hands them to Model.Tape and names them in the log.
  /// </summary>
  public const string StationWord = "STATION";
  public const string StreetWord = "STREET";
  public const string ShopWord = "SHOP";
  /// <summary>
  /// RecordsFlag holds the same text as the literal SetUpStation passes to Arg; StationListFlag and
  /// StationStillsFlag are searched for in the raw command line.
  /// </summary>
  public const string RecordsFlag = "-stationRecords";
  public const string StationListFlag = "-stationList";
  public const string StationStillsFlag = "-stationStills";
  /// <summary>The menu's stage picture.</summary>
  public const string MenuFile = "menu.riv";
  public const int BinderOrder = 960;
  /// <summary>
  /// Seconds stored into StreetHudModel.HoldNextBrief when a run starts out of the shop (Ride) or
  /// up from the station (Rerun).
  /// </summary>
  public const float BriefHold = 0.45f;
  public const string RideWord = "RIDE";
  public const string MenuWord = "MENU";

  /// <summary>Null without the menu's file — straight to riding.</summary>
  public static Func<string, IMenuView> ViewFactory;

  /// <summary>Set by the factory when it could not answer — the window then
  /// says why instead of a bare shrug.</summary>
  public static string ViewWhyNot;

  /// <summary>Set by a tour that wants the station's list instead of the walk.</summary>
  public static bool StationListByTour;

  /// <summary>
  /// Set in Start and cleared in OnDestroy only while it still points at this object.
  /// </summary>
  public static GameFlow Instance { get; private set; }
  public MenuModel Model { get; private set; }
  public MenuBinder Binder { get; private set; }
  public MenuStage Stage { get; private set; }
  public IMenuView View { get; private set; }
  /// <summary>Where the save is, found once: -menuSave, then the stills' or
  /// tour's own folder, then the default path.</summary>
  public string SavePath { get; private set; }

  /// <summary>
  /// Polled by ControlFamilyReader on each frame that reads buttons; its Family chooses stick or
  /// keyboard reading and is part of the region cache key.
  /// </summary>
  public ControlKeys Keys { get; } = new ControlKeys();

  /// <summary>
  /// Cleared every time a screen opens so a press still held from the previous screen is not read
  /// again; released in OnDestroy.
  /// </summary>
  readonly MenuInput input = new MenuInput();
  /// <summary>The tape shelf and the menu's fullscreen film sheet. Built
  /// in Start, once the save is read.</summary>
  public TapeShelf Shelf { get; private set; }
  public FilmScreen Film { get; private set; }
  public ShopScreen ShopTv { get; private set; }
  public HomeEntries Home { get; private set; }
  public CareerScreen Career { get; private set; }
  /// <summary>The run that just ended, to the menu's board.</summary>
  public RunReport LastCareer { get; private set; }
  /// <summary>
  /// Stays -1 until FinishCareer first records a report.
  /// </summary>
  public int LastCareerRun { get; private set; } = -1;
  /// <summary>
  /// Refresh comes first so the row counts handed to the model come from the current career state.
  /// </summary>
  void OpenCareer() {
    Career.Refresh();
    Model.SetCareerRows(Career.SpotRows, Career.OfferRows);
    Model.OpenCareer();
    openedFrame = Time.frameCount; // the press that opens it is not its first input
    // Any input gathered before the screen opened is dropped along with the opening frame.
    input.Clear();
    Debug.Log("[Career] the CAREER screen: " + Career.Values.T("spotsCount") + " challenges, "
        + Career.Values.T("careerStep") + (CareerSwitch.RoundTwo
        ? ", " + Career.Values.T("careerLevel") + ", " + Career.OfferRows + " offers open"
        : ", round two off"));
  }

  /// <summary>The rider is elsewhere: nothing reads the menu's buttons.</summary>
  public static bool IsVeiled { get { return Veiled != null && Veiled.Invoke(); } }

  int openedFrame = -1;           // the Update that opened the screen did not read its input
  int wearVersion = -1;           // the menu wore this catalogue version
  int cameraSlot = -2;            // -2 none asked yet
  int factsRun = -1;              // the run this tracker state is for
  int careerRun = -1;
  /// <summary>
  /// A one-element array, so the struct's flags can be set in place through facts[0] by both
  /// WatchRun and OnTrick.
  /// </summary>
  readonly GearUnlocks.RunFacts[] facts = new GearUnlocks.RunFacts[1];
  /// <summary>
  /// Rebuilt by WatchRun each time the run's scorer changes; the old one is disposed first, and the
  /// last one in OnDestroy.
  /// </summary>
  CareerHookup career;
  /// <summary>
  /// When this returns true, neither the menu's buttons nor the platform walk read any input.
  /// </summary>
  public static Func<bool> KeysTaken;
  /// <summary>A round holds the menu's keys.</summary>
  public static Func<bool> Veiled;
  /// <summary>The game draws main itself; the menu stays underneath.</summary>
  public static Func<bool> GameDrawsMain;
  /// <summary>
  /// False whenever no hook is set.
  /// </summary>
  public static bool MainByGame => GameDrawsMain != null && GameDrawsMain();
  /// <summary>
  /// True in an online session: ApplyStreet rides the city street, both intros are skipped, and
  /// walk offers 2 and 3 are withdrawn.
  /// </summary>
  public static Func<bool> OnlineSessionOn;
  /// <summary>
  /// True during an online round: a finished run is kept off the station board, earns no gear and
  /// counts as RunKind.Online.
  /// </summary>
  public static Func<bool> OnlineRoundOn;
  /// <summary>
  /// Set by Boot straight after the component is added, so it is in place before Start reads it.
  /// </summary>
  RunManager run;
  ComboScorer boundScorer;
  MenuPicture picture;
  /// <summary>
  /// Each seen counter pairs with a Model counter passed to Take(ref ...); a positive result is
  /// handled as a request not yet acted on.
  /// </summary>
  int seenRide;
  int seenWipe;
  int seenWatch;
  /// <summary>
  /// The process's command line, handed over by Boot.
  /// </summary>
  string[] args;
  /// <summary>
  /// Non-null only under -menuShots, -menuStoryboard or -stationStills; it also stops the menu
  /// reading real buttons and keeps the station on its list instead of the walk.
  /// </summary>
  string shotsDir;
  bool storyboard;
  /// <summary>
  /// While true, BinderStep does nothing; the storyboard clears it after its warm-up, once the
  /// recording's clock is zeroed.
  /// </summary>
  bool storyWaiting;
  bool stationStills;
  /// <summary>
  /// The UI clock and frame count at the storyboard's start; the recording's times are kept
  /// relative to them.
  /// </summary>
  float clockZero;
  int frameZero;
  /// <summary>
  /// Set only under -menuKeys: the tour's output folder.
  /// </summary>
  string tourDir;
  /// <summary>
  /// The next unscaled time at which WalkFrame logs the walker; it is pushed 2 s ahead after each
  /// log.
  /// </summary>
  float walkLogAt;
  /// <summary>Raised once a run's results are recorded and the menu's own
  /// gear reactions have run (Earn, the career finish).</summary>
  public static event Action<RunManager, bool> RunResults;

  /// <summary>
  /// Each subscriber is called on its own, so one that throws is logged and the rest still run.
  /// </summary>
  static void RaiseRunResults(RunManager r, bool online) {
    // The null check and the invocation list both come from this one local copy of the event.
    Action<RunManager, bool> subs = RunResults;
    if (subs == null) return;
    foreach (Delegate d in subs.GetInvocationList()) {
      try { ((Action<RunManager, bool>)d)(r, online); }
      catch (Exception e) { Debug.Log("[Menu] a RunResults subscriber threw "
          + e.GetType().Name + ": " + e.Message); }
    }
  }
  int seenRerun;                  // the station's tapes
  int seenToShop;
  int seenPlay;                   // the shelf's screen: play, stop
  int seenStop;
  /// <summary>
  /// Reset to Main on each way down; after that it follows Model.StationViewWanted.
  /// </summary>
  StationShotKind stationView = StationShotKind.Main;
  /// <summary>
  /// The store path for the first street; every other street's path is derived from it by
  /// StreetRecordsPath.
  /// </summary>
  string goughRecords;
  /// <summary>
  /// Needs a stage that uses the shop and a StationRoot in the scene; every station step below
  /// returns early without both.
  /// </summary>
  public bool StationWanted => Stage != null && Stage.UsesShop
      && StationRoot.Instance != null;
  public StationShotKind StationView => stationView;

  void SetUpStation() {
    if (!StationWanted) {
      Debug.Log("[Station] no way down in this session: "
          + (StationRoot.Instance == null ? "no station in the scene"
              : "the menu stands on the street"));
      return;
    }
    // An explicit -stationRecords path is used as it is and its file is kept.
    string pinned = Arg("-stationRecords");
    string outDir = shotsDir ?? tourDir;
    if (pinned == null && outDir != null) {
      // A walk or a still set gets its own store; a pinned store is taken as it is.
      pinned = Path.Combine(outDir, "records.json");
      if (File.Exists(pinned)) File.Delete(pinned);
    }
    if (pinned != null) StationRecords.UsePath(Path.GetFullPath(pinned));
    // Read after UsePath, so with nothing pinned it is whatever path the store already had.
    goughRecords = StationRecords.Shared.path;
    // Only when the store was placed in the capture or tour folder, not named by the flag, are
    // stale per-street files beside it deleted too; the first street's own file is skipped.
    if (pinned != null && outDir != null && Arg("-stationRecords") == null)
      foreach (string id in MenuModel.StreetIds) {
        string p = StreetRecordsPath(id);
        if (p != goughRecords && File.Exists(p)) File.Delete(p);
      }
    // Both subscriptions are removed in TearDownStation.
    run.StationRequested += ToStation;
    StationRecords.Changed += StationWords;
    // Called once now so Model.StationBest has a line before the store first changes.
    StationWords();
    Debug.Log("[Station] the way down is offered after a run that reaches the line"
        + " with no bail; the store: " + StationRecords.Shared.path + " ("
        + StationRecords.Shared.Runs.Count + " of the player's runs kept)");
  }

  /// <summary>Gough Street's board is the file -stationRecords named; every
  /// other street keeps its own, beside it ("name-streetId.ext").</summary>
  string StreetRecordsPath(string id) {
    // The first street, or a store with no path, reads goughRecords itself. Example: goughRecords
    // "/d/records.json" and id "b" give "/d/records-b.json".
    if (string.IsNullOrEmpty(goughRecords) || id == MenuModel.StreetIds[0])
      return goughRecords;
    return Path.Combine(Path.GetDirectoryName(goughRecords) ?? "",
        Path.GetFileNameWithoutExtension(goughRecords) + "-" + id
        + Path.GetExtension(goughRecords));
  }

  /// <summary>On every street change: the store the now-current street's
  /// board reads.</summary>
  void StreetRecords() {
    // Nothing to switch when there is no station or no base store path.
    if (!StationWanted || string.IsNullOrEmpty(goughRecords)) return;
    string want = StreetRecordsPath(Model.StreetId);
    // Skipping an unchanged path avoids reloading the store and relogging on every call.
    if (StationRecords.Shared.path == want) return;
    StationRecords.UsePath(want);
    StationWords();
    Debug.Log("[Station] the records of " + Model.StreetName + ": " + want + " ("
        + StationRecords.Shared.Runs.Count + " runs kept)");
  }

  void TearDownStation() {
    if (run != null) run.StationRequested -= ToStation;
    StationRecords.Changed -= StationWords;
  }

  /// <summary>The floor's one-line best, or none.</summary>
  void StationWords() {
    // Changed may fire with no model built; the line is then skipped.
    if (Model == null) return;
    var runs = StationRecords.Shared.Runs;
    // The line reads the first kept run as the best. Example: score 4620 formats with N0 under the
    // invariant culture as "4,620".
    Model.StationBest = runs.Count == 0
        ? "NO RUN OF YOURS KEPT YET"
        : "BEST " + runs[0].name + " — " + runs[0].score.ToString("N0", CultureInfo.InvariantCulture)
          + " — " + StationBoard.Time(runs[0].time);
  }

  /// <summary>The run ended with the line reached: file it on the shared
  /// board.</summary>
  void RecordRunAtLine() {
    if (!StationWanted) return;
    // The last argument is true when the run had no bail; the returned place is only logged.
    int place = StationRecords.RecordRun(
        Model.Name.Shown, run.FinalScore, run.RunTime, !run.BailedThisRun);
    Debug.Log("[Station] the run at the line: rank " + place + " on the board; "
        + "DOWNSTAIRS " + (run.StationOffered ? "offered"
            : "not offered (" + (run.BailedThisRun ? "a bail in the run"
                : "no listener") + ")"));
  }
  /// <summary>
  /// Order matters: hold the run, start the wipe before the scene changes, leave the shop, enter
  /// the station, leave any street place, then pose the rig in the station. Each Elapsed reading is
  /// cumulative, so the logged times grow step by step.
  /// </summary>
  void ToStation() {
    if (!run.Held) run.Hold();
    Stopwatch steps = Stopwatch.StartNew();
    PictureWipe.Run(Stage.Camera);
    double wiped = steps.Elapsed.TotalMilliseconds;
    if (ShopLook.Inside) ShopLook.Leave();
    double left = steps.Elapsed.TotalMilliseconds;
    StationLook.Enter();
    double shown = steps.Elapsed.TotalMilliseconds;
    PlaceBoot.Leave();
    Stage.HoldInStation(StationRoot.Instance);
    Debug.Log(StepTimes("DOWNSTAIRS", wiped, left, shown, steps.Elapsed.TotalMilliseconds));
    // Decided once per way down: walking, or the list under a tour, -stationList or the stills.
    bool walking = StationWalkWanted;
    Model.OpenStation(walking);
    if (walking) Stage.BeginWalk();
    Debug.Log("[Station] " + (walking
        ? "on foot: walk the platform (the list under -stationList)"
        : "the list: BOARD, BOOTH, RE-RUN, SHOP (" + (shotsDir != null ? "the stills"
            : StationListFlag) + ")"));
    openedFrame = Time.frameCount; // the press that went down is not its first input
    input.Clear();
    // Picture and camera slot are reset so Sync re-looks from scratch when the player returns to
    // the menu.
    picture = MenuPicture.World;
    cameraSlot = -2;
    stationView = StationShotKind.Main;
    // The flag is true on entry and false for the later view changes SyncStation makes.
    Stage.LookStation(stationView, true);
    // Wear only when the model's wear version moved since the last wear.
    if (Model.WearVersion != wearVersion) {
      wearVersion = Model.WearVersion;
      Stage.Wardrobe?.Wear(Model.Catalogue, Model.Wearing);
    }
    Tape(StationWord);
  }

  /// <summary>
  /// Returns true when it handled the frame, which makes Sync stop there; RE-RUN and SHOP requests
  /// are taken even before the station check, and false means Sync goes on with the menu's camera.
  /// </summary>
  bool SyncStation() {
    if (Model.StationRerun.Take(ref seenRerun) > 0) { Rerun(); return true; }
    if (Model.StationShop.Take(ref seenToShop) > 0) { StationToShop(); return true; }
    if (!Stage.InStation) return false;
    // Walk input is read only while the stage is in walking mode.
    if (Stage.Walking) WalkFrame();
    StationShotKind wanted = Model.StationViewWanted;
    if (wanted != stationView) {
      stationView = wanted;
      Stage.LookStation(wanted, false);
    }
    // The dresser is wearing what was confirmed, wherever the player is.
    if (Model.WearVersion != wearVersion) {
      wearVersion = Model.WearVersion;
      Stage.Wardrobe?.Wear(Model.Catalogue, Model.Wearing);
    }
    return true;
  }

  /// <summary>Up from the station straight into a fresh run.</summary>
  void Rerun() {
    // Same wipe-then-leave order as the other switches; the run is restarted only after the street
    // is applied.
    Stopwatch steps = Stopwatch.StartNew();
    PictureWipe.Run(Stage.Camera);
    double wiped = steps.Elapsed.TotalMilliseconds;
    StationLook.Leave();
    double left = steps.Elapsed.TotalMilliseconds;
    // Set before the restart so the first brief of the new run is held.
    StreetHudModel.HoldNextBrief = BriefHold;
    // Runs wear Model.Worn; the dresser on the screens wears Model.Wearing.
    Stage.Wardrobe?.Wear(Model.Catalogue, Model.Worn);
    // Places and the records store must match the chosen street before the run restarts.
    ApplyStreet();
    run.Restart();
    Stage.Release();
    Debug.Log(StepTimes("RE-RUN", wiped, left, steps.Elapsed.TotalMilliseconds));
    Tape(StreetWord);
    Debug.Log("[Menu] RE-RUN: run " + run.RunId + " wearing " + Model.Worn + ", up from the station");
  }

  /// <summary>Up to the shop's main menu.</summary>
  void StationToShop() {
    // The same path as the menu's MENU tape, with the SHOP word.
    OpenMenu(ShopWord);
  }

  /// <summary>Online: hold the rig at the race's start, wearing the confirmed
  /// outfit, with every screen closed.</summary>
  public void OnlineToStart(Transform start) {
    // Holding first keeps the run from advancing while the rig is moved.
    if (!run.Held) run.Hold();
    PictureWipe.Run(Stage.Camera);
    if (StationLook.Inside) StationLook.Leave();
    if (ShopLook.Inside) ShopLook.Leave();
    Model.Close(); // an open screen is the menu's company, not the race's
    Stage.Wardrobe?.Wear(Model.Catalogue, Model.Worn);
    // Poses the rig at the given start transform; OnlineRelease later lets it go.
    Stage.Hold(start, true);
    input.Clear();
    picture = MenuPicture.World;
    cameraSlot = -2;
    Tape(StreetWord);
    Debug.Log("[Menu] online: held at the start (" + start.position.ToString("F2")
        + ") wearing " + Model.Worn);
  }

  /// <summary>GO fell: the run restarts and the rig is released.</summary>
  public void OnlineRelease() {
    // Restart then Release, the same pair Ride uses, with no wipe or street change.
    run.Restart();
    Stage.Release();
    Debug.Log("[Menu] online: released, run " + run.RunId);
  }

  /// <summary>DOWNSTAIRS on the menu's main screen. A no-op without a station.</summary>
  public void GoDownstairs() {
    // Without a station the call is ignored, so the main screen's item can be offered
    // unconditionally.
    if (!StationWanted) return;
    ToStation();
  }

  /// <summary>-stationStills: the way down, each of the station's items in
  /// focus, the views stepped back on, the menu size sweep, the train and the
  /// way up to the shop, each checked and written beside the stills.</summary>
  IEnumerator StationStills() {
    // A fixed capture rate makes every frame advance 1/60 s of game time whatever the real speed,
    // so the frame counts below are times: 120 frames is 2 s.
    Time.captureFramerate = 60;
    // Keeps frames advancing when the window loses focus.
    Application.runInBackground = true;
    OffscreenCapture capture = null;
    var log = new StringBuilder();
    void Say(string line) {
      log.Append(line).Append('\n');
      Debug.Log("[StationStills] " + line);
    }
    // One row per still, written in the finally block even on an early break.
    var csv = new StringBuilder("still,shot,what\n");
    bool pass = true;
    try {
      // -stillSize if given and parsed, otherwise 1920x1080.
      Vector2Int size = LookViews.ParseSize(Arg("-stillSize"), new Vector2Int(1920, 1080));
      capture = new OffscreenCapture(size.x, size.y);
      var endOfFrame = new WaitForEndOfFrame();
      // Two seconds of warm-up before anything is pressed.
      for (int f = 0; f < 120; f++) yield return null;
      if (!StationWanted) {
        Say("FAIL no station in this session");
        pass = false;
        Application.Quit(); // the files are written on the way out; the Quit below is not reached
        yield break;
      }
      // Two seeded runs give the board something to show: 4620 points in 41.3 s with no bail, and
      // 2210 in 47.9 s with one.
      StationRecords.RecordRun(Model.Name.Shown, 4620, 41.3f, true);
      StationRecords.RecordRun(Model.Name.Shown, 2210, 47.9f, false);
      Vector2 units = ViewUnits();
      Say("size " + size.x + "x" + size.y + " px, the menu "
          + units.x.ToString("0", CultureInfo.InvariantCulture) + "x"
          + units.y.ToString("0", CultureInfo.InvariantCulture) + " units");
      ToStation();
      // Twenty-six frames of the way down with a still every third frame, frames 3 to 24, eight
      // stills.
      for (int f = 1; f <= 26; f++) {
        yield return endOfFrame;
        if (f % 3 == 0)
          Shoot(capture, csv, "down_" + f.ToString("00", CultureInfo.InvariantCulture),
              "the way down, frame " + f + " of the tape");
        yield return null;
      }
      string[] items = { "board", "booth", "rerun", "shop" };
      // The items follow focus order 0 to 3; each press down after the first moves focus one item.
      for (int i = 0; i < 4; i++) {
        if (i > 0) Press(new MenuPresses { vertical = 1 });
        for (int f = 0; f < 40; f++) yield return null;
        yield return endOfFrame;
        Shoot(capture, csv, "front_" + i + "_" + items[i],
            "the station's screen, " + items[i].ToUpperInvariant() + " in focus");
        string front = StationFrontLine();
        Say("front " + items[i] + ": " + front);
        // An item passes only if ShotLine reports its subject inside the free region and touching
        // no block.
        if (front.IndexOf("inside yes", StringComparison.Ordinal) < 0
            || front.IndexOf("touches nothing", StringComparison.Ordinal) < 0) pass = false;
      }
      // Three presses up return focus to the board before the views are tried.
      for (int i = 0; i < 3; i++) Press(new MenuPresses { vertical = -1 });
      // Items 0 and 1, the board and the booth: confirm steps back onto the item, the view is
      // checked, back returns.
      int[] views = { 0, 1 };
      for (int i = 0; i < views.Length; i++) {
        int item = views[i];
        if (item == 1) Press(new MenuPresses { vertical = 1 });
        yield return null;
        Press(new MenuPresses { confirm = true });
        for (int f = 0; f < 90; f++) yield return null;
        yield return endOfFrame;
        Shoot(capture, csv, "back_" + items[item], "stepped back on the " + items[item]);
        // The check runs against the view the station is now showing and the current menu size.
        bool ok = Stage.StationViewCheck(stationView, ViewUnits(), out string why);
        Say("view " + stationView + ": " + (ok ? "PASS " : "FAIL ") + why);
        pass &= ok;
        Press(new MenuPresses { back = true });
        for (int f = 0; f < 70; f++) yield return null;
      }
      // The HUD size is swept 80, 90 … 150, eight sizes; the 150.1 bound keeps 150 in despite
      // float steps. The old size is restored after.
      float hudSize = Model.Settings.HudSize;
      for (float percent = 80f; percent <= 150.1f; percent += 10f) {
        Model.Settings.HudSize = percent;
        for (int f = 0; f < 30; f++) yield return null;
        Vector2 at = ViewUnits();
        string front = StationFrontLine();
        bool frontOk = front.IndexOf("inside yes", StringComparison.Ordinal) >= 0
            && front.IndexOf("touches nothing", StringComparison.Ordinal) >= 0;
        bool boardOk = Stage.StationViewCheck(StationShotKind.Board, at, out string boardWhy);
        bool boothOk = Stage.StationViewCheck(StationShotKind.Booth, at, out string boothWhy);
        Say("size " + percent.ToString("0", CultureInfo.InvariantCulture) + " % ("
            + at.x.ToString("0", CultureInfo.InvariantCulture) + "x"
            + at.y.ToString("0", CultureInfo.InvariantCulture) + "): front "
            + (frontOk ? "PASS " : "FAIL ") + front + " | "
            + (boardOk ? "PASS " : "FAIL ") + boardWhy + " | "
            + (boothOk ? "PASS " : "FAIL ") + boothWhy);
        // Non-short-circuit and, so all three checks always run and are logged.
        pass &= frontOk & boardOk & boothOk;
      }
      Model.Settings.HudSize = hudSize;
      for (int f = 0; f < 30; f++) yield return null;
      StationLook.TrainAt(8f);
      // Three stills of the train, one for each 60 frames, that is one per second.
      for (int second = 0; second < 3; second++) {
        for (int f = 0; f < 60; f++) yield return null;
        yield return endOfFrame;
        Shoot(capture, csv, "train_" + (second + 1), "the train coming in, " + (second + 1) + " s");
      }
      // Press down until focus reaches 3, the shop item, at most four times.
      for (int i = 0; i < 4 && Model.StationFocus != 3; i++) {
        Press(new MenuPresses { vertical = 1 });
        yield return null;
      }
      Press(new MenuPresses { confirm = true });
      // Thirty frames of the way up, with one still at frame 9 while the tape runs.
      for (int f = 1; f <= 30; f++) {
        yield return endOfFrame;
        if (f == 9) Shoot(capture, csv, "up_shop_wipe", "SHOP: the tape");
        yield return null;
      }
      yield return endOfFrame;
      Shoot(capture, csv, "up_shop", "the shop's main menu after SHOP");
      // Passing needs the main menu place, the shop look inside and the station look left.
      bool upOk = Place == Place.MainMenu && ShopLook.Inside && !StationLook.Inside;
      Say("SHOP: " + (upOk ? "PASS" : "FAIL") + " place " + Place + ", shop inside "
          + ShopLook.Inside + ", station inside " + StationLook.Inside);
      pass &= upOk;
      Say("the camera stood inside a solid of the station in " + Stage.CameraInSolidFrames
          + " frames" + (Stage.CameraInSolidFrames > 0 ? " (" + Stage.CameraInSolidWhere + ")" : ""));
      // Any frame with the camera inside a station solid fails the whole set.
      if (Stage.CameraInSolidFrames > 0) pass = false;
    } finally {
      capture?.Dispose();
      log.Append(pass ? "RESULT PASS\n" : "RESULT FAIL\n");
      File.WriteAllText(Path.Combine(shotsDir, "station-stills.txt"), log.ToString());
      File.WriteAllText(Path.Combine(shotsDir, "stills.csv"), csv.ToString());
      Debug.Log("[StationStills] summary: " + (pass ? "PASS" : "FAIL") + " (" + shotsDir + ")");
    }
    Application.Quit();
  }

  /// <summary>
  /// The station's front screen is measured the same way as any menu shot.
  /// </summary>
  string StationFrontLine() {
    return ShotLine();
  }

  /// <summary>On foot on the platform, unless a tour, -stationList or the
  /// stills ask for the list.</summary>
  public bool StationWalkWanted => !StationListByTour
      && Array.IndexOf(Environment.GetCommandLineArgs(), StationListFlag) < 0
      && shotsDir == null;

  /// <summary>
  /// Keys give -1, 0 or 1 per axis; a stick reading replaces them only when it is larger. Example:
  /// W and D give (1, 1), length √2, normalized to length 1.
  /// </summary>
  void WalkFrame() {
    Vector2 move = Vector2.zero;
    Vector2 look = Vector2.zero;
    Vector2 mouseLook = Vector2.zero;
    bool fast = false;
    Keyboard keyboard = Keyboard.current;
    Gamepad pad = Gamepad.current;
    Mouse mouse = Mouse.current;
    if (keyboard != null) {
      if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) move.y++;
      if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) move.y--;
      if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) move.x++;
      if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) move.x--;
      fast |= keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
    }
    if (pad != null) {
      Vector2 stick = pad.leftStick.ReadValue();
      // Comparing squared magnitudes picks the stronger of keys and stick without square roots.
      if (stick.sqrMagnitude > move.sqrMagnitude) move = stick;
      look = pad.rightStick.ReadValue();
      fast |= pad.leftStickButton.isPressed || pad.rightTrigger.ReadValue() > 0.5f;
    }
    // Mouse look only with a focused window and outside batch mode.
    if (mouse != null && Application.isFocused && !Application.isBatchMode)
      mouseLook = mouse.delta.ReadValue() * WalkCamera.MouseDegrees;
    if (move.sqrMagnitude > 1f) move.Normalize();
    // Right-stick readings shorter than 0.15 are treated as rest.
    if (look.magnitude < 0.15f) look = Vector2.zero;
    // Standing still while looking at an item, and on the frame the station opened so the press
    // that opened it does not move the walker.
    bool stand = Model.StationLooking || Time.frameCount == openedFrame;
    // Taken or veiled keys still call WalkInput, with zero input and standing.
    if (KeysTaken != null && KeysTaken() || IsVeiled) {
      move = Vector2.zero;
      look = Vector2.zero;
      mouseLook = Vector2.zero;
      fast = false;
      stand = true;
    }
    Stage.WalkInput(move, look, mouseLook, fast, stand);
    var walker = Stage.WalkerNow;
    // A negative result means nothing is offered from where the walker stands and faces.
    int offer = Stage.Offers.Pick(walker.Position, walker.Yaw);
    // Online sessions withdraw offers 2 and 3 and show nothing.
    if ((offer == 2 || offer == 3) && OnlineSessionOn != null && OnlineSessionOn()) offer = -1;
    Model.SetStationOffer(offer);
    // Logged only on change; walkSaid starts at -2 so the first frame always logs.
    if (offer != walkSaid) {
      walkSaid = offer;
      Debug.Log("[Walk] offered: " + (offer < 0 ? "nothing"
          : MenuBinder.WalkTitle(offer) + " (" + Model.Prompts + ")") + "; " + Stage.WalkLine());
    }
    if (Time.unscaledTime >= walkLogAt) {
      walkLogAt = Time.unscaledTime + 2f;
      Debug.Log("[Walk] " + Stage.WalkLine());
    }
  }

  /// <summary>Where the player is, for the music and the stills.</summary>
  public Place Place {
    // A held run with a model reports the menu route; otherwise the run's mode decides, and no run
    // at all counts as riding.
    get {
      if (run != null && run.Held && Model != null) {
        switch (Model.Route) {
          case MenuRoute.Rider: return Place.RiderAndGear;
          case MenuRoute.Tapes: return Place.Tapes;
          case MenuRoute.Settings: return Place.Settings;
          case MenuRoute.Station: return Place.Station;
          case MenuRoute.Career: return Place.Career;
          default: return Place.MainMenu;
        }
      }
      if (run == null) return Place.Riding;
      if (run.Mode == RunMode.Paused) return Place.Paused;
      if (run.Mode == RunMode.Results) return Place.Results;
      return Place.Riding;
    }
  }

  /// <summary>Null when the menu opens; otherwise why the game goes straight
  /// to riding.</summary>
  public static string Decide(string[] args, bool batchMode, bool fileExists) {
    // Order matters: the capture flags always open the menu, even in batch mode. Example:
    // "-batchmode -menuShots" returns null, while "-batchmode" alone returns "-batchmode".
    if (Array.IndexOf(args, "-menuShots") >= 0 || Array.IndexOf(args, "-menuStoryboard") >= 0
        || Array.IndexOf(args, StationStillsFlag) >= 0 || Array.IndexOf(args, "-onlinePanelSheet") >= 0)
      return null;
    // A tour needs the menu's file; without it the reason is returned.
    if (Array.IndexOf(args, "-menuKeys") >= 0)
      return fileExists ? null : "no menu file (StreamingAssets/Rive/menu.riv) for -menuKeys";
    foreach (string flag in Automatic)
      if (Array.IndexOf(args, flag) >= 0) return "an automatic run (" + flag + ")";
    if (Array.IndexOf(args, "-noMenu") >= 0) return "-noMenu";
    if (Array.IndexOf(args, "-dress") >= 0) return "-dress (the dresser, W02)";
    if (batchMode) return "-batchmode";
    if (!fileExists) return "no menu file (StreamingAssets/Rive/menu.riv)";
    return null;
  }

  /// <summary>
  /// Runs once after the first scene has loaded, so RunManager.Instance can be looked up.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  static void Boot() {
    string[] args = Environment.GetCommandLineArgs();
    string menuFile = Path.Combine(Application.streamingAssetsPath, "Rive", MenuFile);
    string say = Decide(args, Application.isBatchMode, File.Exists(menuFile));
    if (say != null) { Debug.Log("[Menu] straight to riding: " + say); return; }
    RunManager rm = RunManager.Instance;
    if (rm == null || rm.rider == null) {
      Debug.Log("[Menu] straight to riding: no RunManager in the scene"); return;
    }
    // Set before the component exists so the run begins held instead of riding.
    RunManager.StartHeld = true;
    var go = new GameObject("GameFlow");
    var flow = go.AddComponent<GameFlow>();
    // Set right after AddComponent, before Start runs for the new component.
    flow.run = rm;
    flow.args = args;
  }

  void Start() {
    Instance = this;
    string menuFile = Path.Combine(Application.streamingAssetsPath, "Rive", MenuFile);
    int shotsAt = Array.IndexOf(args, "-menuShots");
    int storyAt = Array.IndexOf(args, "-menuStoryboard");
    int stillsAt = Array.IndexOf(args, StationStillsFlag);
    // -menuShots wins over the other two; the storyboard wins over the stills. Example:
    // "-menuStoryboard -stationStills" runs the storyboard.
    if (shotsAt >= 0 || storyAt >= 0 || stillsAt >= 0) {
      stationStills = stillsAt >= 0 && shotsAt < 0 && storyAt < 0;
      storyboard = shotsAt < 0 && !stationStills;
      int at = stationStills ? stillsAt : storyboard ? storyAt : shotsAt;
      // The folder is the argument after the flag unless that starts with '-', otherwise a named
      // folder under persistentDataPath.
      shotsDir = at + 1 < args.Length && !args[at + 1].StartsWith("-", StringComparison.Ordinal)
          ? args[at + 1]
          : Path.Combine(Application.persistentDataPath,
              stationStills ? "stationstills" : storyboard ? "menustoryboard" : "menushots");
      Directory.CreateDirectory(shotsDir);
      // The recording view wraps whatever DrawnForStills returns, null included, and records what
      // the binder sends.
      View = new RecordingMenuView(DrawnForStills(menuFile));
      storyWaiting = storyboard;
    } else {
      // Cleared first so a reason left from an earlier attempt is not reported.
      ViewWhyNot = null;
      try {
        View = ViewFactory?.Invoke(menuFile);
      } catch (Exception e) {
        ViewWhyNot = "the menu's view did not start (" + e.GetType().Name + ": " + e.Message + ")";
        View = null;
      }
      // With no view the run is released and this object destroyed; OnDestroy then undoes any
      // hooks already made.
      if (View == null) {
        Debug.Log("[Menu] straight to riding: "
            + (ViewWhyNot ?? "the menu's file is there but nothing draws it yet"));
        if (Array.IndexOf(args, "-menuKeys") >= 0)
          WriteTourAbort("the menu's view did not start: " + (ViewWhyNot ?? "nothing draws the menu's file"));
        run.Restart();
        Destroy(gameObject);
        return;
      }
    }
    int keysAt = Array.IndexOf(args, "-menuKeys");
    string tourFile = null;
    if (keysAt >= 0) {
      // The tour file is the next argument; the output folder is the one after it, taken only when
      // a tour file was found.
      tourFile = keysAt + 1 < args.Length && !args[keysAt + 1].StartsWith("-", StringComparison.Ordinal)
          ? args[keysAt + 1] : null;
      tourDir = keysAt + 2 < args.Length && tourFile != null
          && !args[keysAt + 2].StartsWith("-", StringComparison.Ordinal)
          ? args[keysAt + 2] : Path.Combine(Application.persistentDataPath, "menukeys");
      Directory.CreateDirectory(tourDir);
    }
    int saveAt = Array.IndexOf(args, "-menuSave");
    string sandbox = shotsDir ?? tourDir;
    // -menuSave wins; a capture or tour session saves into its own folder; otherwise the default
    // path.
    SavePath = saveAt >= 0 && saveAt + 1 < args.Length ? args[saveAt + 1]
        : sandbox != null ? Path.Combine(sandbox, "rider.json") : MenuSave.DefaultPath;
    // A sandboxed save starts fresh each session; a save named by -menuSave is kept.
    if (sandbox != null && saveAt < 0 && File.Exists(SavePath)) File.Delete(SavePath);
    MenuSave save = MenuSave.Read(SavePath, out string fresh);
    if (fresh != null) Debug.Log("[Menu] " + fresh + ": a first launch");
    var settings = new MenuSettingsBridge();
    // Settings are applied only when the save holds them, leaving the bridge's own values
    // otherwise.
    if (save.settingsSaved) ApplySettings(save, settings);
    Model = new MenuModel(GearCatalogue.Career, save, settings);
    // The model calls back here each time it writes the save.
    Model.WriteSave = WriteSave;
    // A street named on the command line is chosen before the tapes and station are set up.
    string street = PlaceBoot.FromArgs(args);
    if (street != null) Model.SetStreet(street, false);
    // Runs before the stage is built; it needs SavePath and gives the model its shelf.
    SetUpTapes();
    Stage = gameObject.AddComponent<MenuStage>();
    Stage.Init(run);
    // Tape pictures are shown only when the stage does not use the shop.
    Model.TapePictures = !Stage.UsesShop;
    // After the stage, since StationWanted reads Stage.UsesShop.
    SetUpStation();
    Binder = new MenuBinder(Model, Keys, View.Sink, Stage);
    // Asks whether the menu's file has the MUSIC row; without it the row count shown changes.
    Model.MusicRowInFile = Binder.Drives("setMusicOn");
    if (!Model.MusicRowInFile)
      Debug.Log("[Menu] the menu's file has no MUSIC row (setMusicOn): settings shows "
          + Model.SettingRowsShown + " rows; MUSIC stays " + (Model.Settings.MusicOn ? "on" : "off"));
    Binder.Units = ViewUnits;
    Binder.Clock = () => UiClock.Now;
    Stage.Units = ViewUnits;
    // Recomputes the cached regions, then returns the main region on Main when it has width, the
    // current menu region otherwise.
    Stage.MenuRegion = () => {
      Regions();
      return Model.Route != MenuRoute.Main || !(mainRegion.width > 0f) ? menuRegion : mainRegion;
    };
    Stage.GapRegions = () => {
      Regions();
      return gapRegions;
    };
    PictureWipe.Units = ViewUnits;
    // Batch runs have no real screen, so the wipe uses the still size.
    if (Application.isBatchMode) {
      Vector2Int still = LookViews.ParseSize(Arg("-stillSize"), new Vector2Int(1920, 1080));
      PictureWipe.FrozenSize = () => still;
    }
    // Wipes counted before this point are marked seen and never replayed.
    seenWipe = Model.Wiped.Count;
    // A separate component is handed this flow.
    gameObject.AddComponent<GameFlowBinderStep>().Flow = this;
    Home = gameObject.AddComponent<HomeEntries>();
    Home.Flow = this;
    Home.Add(HomeEntries.Entry.Career);
    // The model learns how many home entries sit beside its own rows.
    Model.HomeExtras = Home.Count;
    Career = gameObject.AddComponent<CareerScreen>();
    Career.Flow = this;
    Home.Chosen += entry => {
      if (entry == HomeEntries.Entry.Career) OpenCareer();
    };
    run.MainMenuRequested += ToMainMenu;
    Model.IntroRows = true;
    gameObject.AddComponent<SettingsIntros>().Flow = this;
    Debug.Log("[Menu] on the main menu: rider " + Model.Name.Shown + ", wearing " + Model.Worn
        + ", save " + SavePath + (shotsDir != null
            ? (storyboard ? ", -menuStoryboard into " : ", -menuShots into ") + shotsDir : ""));
    // The train intro plays first when it is due; otherwise the menu opens straight, with no tape.
    if (!GameIntro()) OpenMenu(null);
    // Pictures are made ahead only when there is a window.
    if (!Application.isBatchMode) StartCoroutine(WarmUp());
    if (shotsDir != null)
      StartCoroutine(stationStills ? StationStills() : storyboard ? Storyboard() : Shots());
    // A tour without a file writes its abort and quits with code 2.
    if (keysAt >= 0) {
      if (tourFile == null) {
        WriteTourAbort("-menuKeys needs a tour file");
        return;
      }
      gameObject.AddComponent<MenuTour>().Configure(tourFile, tourDir);
    }
  }

  /// <summary>The wardrobe's pictures and the wipe made ahead, a frame apart.</summary>
  IEnumerator WarmUp() {
    // One frame after Start, then the wardrobe, then one more frame before the wipe, so the two
    // costs fall on different frames.
    yield return null;
    if (Stage == null) yield break;
    Stopwatch took = Stopwatch.StartNew();
    int made = Stage.Wardrobe != null ? Stage.Wardrobe.Warm(Model.Catalogue) : 0;
    Debug.Log("[Menu] the wardrobe is warm: " + made + " pictures made in "
        + took.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms");
    yield return null;
    if (Stage != null) PictureWipe.Warm(Stage.Camera);
  }

  /// <summary>
  /// Writes a FAIL result where the tour would have, ignores write errors, and quits with exit code
  /// 2.
  /// </summary>
  void WriteTourAbort(string why) {
    Debug.LogError("[Tour] " + why);
    string dir = tourDir ?? Path.Combine(Application.persistentDataPath, "menukeys");
    try {
      Directory.CreateDirectory(dir);
      File.WriteAllText(Path.Combine(dir, "result.txt"), "FAIL start: " + why + "\nRESULT FAIL\n");
    } catch (Exception) {
    }
    Application.Quit(2);
  }

  /// <summary>The menu's artboard size in units: the view's own, or one made
  /// from the screen and the HUD size.</summary>
  public Vector2 ViewUnits() {
    // The view's own size is used when both sides exceed 1. Example otherwise: HUD 120 on
    // 1920x1080 gives height 1080 / 1.2 = 900 and width 900 × 1920 / 1080 = 1600.
    Vector2 units = View != null ? View.Units : Vector2.zero;
    if (units.x > 1f && units.y > 1f) return units;
    // 120 is used when no HUD size hook is set.
    float hudSize = HudSettingsHook.GetSize != null ? HudSettingsHook.GetSize() : 120f;
    Vector2Int screen = Application.isBatchMode
        ? LookViews.ParseSize(Arg("-stillSize"), new Vector2Int(1920, 1080))
        : new Vector2Int(Screen.width, Screen.height);
    // The scale is clamped to 0.5–2, so heights stay between 540 and 2160.
    float height = 1080f / Mathf.Clamp(hudSize / 100f, 0.5f, 2f);
    return new Vector2(height * screen.x / Mathf.Max(1, screen.y), height);
  }

  /// <summary>The regions the shot keeps clear of the panel blocks, cached
  /// against the inputs that move them.</summary>
  void Regions() {
    // The cached regions are kept while model version, control family, pad, units and sheet are
    // all unchanged.
    Vector2 units = ViewUnits();
    if (regionVersion == Model.Version && regionFamily == Keys.Family && regionPad == Model.Pad
        && regionUnits == units && regionSheet == Model.ControlsOpen) return;
    regionVersion = Model.Version;
    regionFamily = Keys.Family;
    regionPad = Model.Pad;
    regionUnits = units;
    regionSheet = Model.ControlsOpen;
    Binder.CurrentPrompts(out string[] left, out string[] right);
    Rect prompts = MenuLayout.PromptsBox(units, left, right);
    int rows = Model.SettingRowsShown;
    // The station measures its column from its hints, every other route from the binder's menu
    // lines.
    float column = Model.Route == MenuRoute.Station
        ? MenuLayout.StationColumnRight(MenuBinder.StationHints)
        : MenuLayout.MainColumnRight(Binder.MenuLines());
    menuRegion = MenuLayout.MenuFree(Model.Route, units, column, rows, prompts, Model.ControlsOpen);
    // mainRegion is updated only while on Main, so it keeps Main's value on other screens.
    if (Model.Route == MenuRoute.Main) mainRegion = menuRegion;
    gapRegions = MenuLayout.CloseRegions(units, left, right);
  }

  /// <summary>
  /// A null result means the stills show only the game's pictures; the binder's output is still
  /// recorded.
  /// </summary>
  static IMenuView DrawnForStills(string file) {
    if (!File.Exists(file)) {
      Debug.Log("[Menu] no " + file + ": the stills show the game's pictures with no menu; what the binder sent is written all the same");
      return null;
    }
    if (ViewFactory == null) {
      Debug.Log("[Menu] nothing draws the menu's file in this build: the stills show the game's pictures only");
      return null;
    }
    ViewWhyNot = null;
    IMenuView view = null;
    try {
      view = ViewFactory(file);
    } catch (Exception e) {
      ViewWhyNot = e.GetType().Name + ": " + e.Message;
    }
    if (view == null)
      Debug.LogWarning("[Menu] no menu over the stills: " + (ViewWhyNot ?? "the view gave no reason")
          + "; the game's pictures only");
    return view;
  }

  /// <summary>
  /// Only the groups the bridge supports are set; the HUD size is snapped and music stays off when
  /// an argument turned it off.
  /// </summary>
  static void ApplySettings(MenuSave s, IMenuSettings to) {
    if (to.HasHud) {
      to.HudSize = MenuModel.SnapSize(s.hudSize);
      to.OldHud = s.oldHud;
    }
    if (to.HasSound) {
      to.SoundOn = s.soundOn;
      to.Volume = s.volume;
      to.MusicOn = s.musicOn && !SoundSettings.MusicOffByArg;
    }
  }

  /// <summary>
  /// A failed write is logged as a warning and play goes on.
  /// </summary>
  void WriteSave(MenuSave s) {
    if (!s.Write(SavePath, out string why))
      Debug.LogWarning("[Menu] the save was not written to " + SavePath + ": " + why);
  }

  /// <summary>The menu enters a place when it goes to the street: Gough's own
  /// or a visited street's, falling back to Gough when the street has none.</summary>
  public void ApplyStreet() {
    // Night passes are removed before the place changes and added after, so each street's look is
    // set around the move.
    bool onlineStreet = OnlineSessionOn != null && OnlineSessionOn();
    // Gough, street 0, and every online session ride the city street. An online session never
    // enters another street's place; a local round rides the chosen street.
    bool cityStreet = Model.Street == 0 || onlineStreet;
    bool wantNight = cityStreet && Model.StreetNight;
    if (!wantNight) NightStreet(false);
    if (cityStreet) PlaceBoot.Leave();
    else if (!PlaceBoot.Enter(Model.StreetId)) {
      // No place for this street — fall back to Gough rather than strand the player.
      Model.SetStreet(MenuModel.StreetIds[0], false);
      cityStreet = true;
    }
    if (wantNight) NightStreet(true);
    // After the possible fallback, so the records store follows the street actually ridden.
    StreetRecords();
    // Tapes are written only on the city street, and only if the recorder wrote them at all.
    RunRecorder rec = RunRecorder.Instance;
    if (rec != null) {
      // The recorder's own setting is read once, on the first call, so later streets can restore
      // it.
      if (!tapesWroteKnown) {
        tapesWrote = rec.Writes;
        tapesWroteKnown = true;
      }
      // Tapes are written only on the city street, and only when the recorder wrote them to begin
      // with.
      rec.Writes = cityStreet && tapesWrote;
    }
    Debug.Log("[Menu] the street: " + (cityStreet ? (wantNight ? Model.StreetName : MenuModel.StreetNames[0])
        : Model.StreetName) + (onlineStreet && Model.Street != 0 ? " (two riders ride Gough)" : (cityStreet ? "" : " (no tapes on this street yet)")));
  }

  /// <summary>The argument names that mean "an automatic run drives the
  /// game".</summary>
  static readonly string[] Automatic = { "-autopilot", "-riglab", "-lookShots",
    "-feedbackLab", "-riveProof", "-hudStoryboard", "-record", "-labOut" };

  /// <summary>The look passes of the street's night, placed before "film".</summary>
  public static readonly string[] NightPasses = { "night", "worklamp" };
  bool nightOn;

  /// <summary>
  /// Removing first means the passes are never listed twice. Example: Active "bloom,film" turned on
  /// gives "bloom,night,worklamp,film"; with no "film" they go last.
  /// </summary>
  void NightStreet(bool on) {
    if (on == nightOn) return;
    List<string> looks = new List<string>(LookPasses.Active);
    foreach (string pass in NightPasses) looks.Remove(pass);
    if (on) {
      int film = looks.IndexOf("film");
      looks.InsertRange(film < 0 ? looks.Count : film, NightPasses);
    }
    nightOn = on;
    LookPasses.Set(looks);
    Debug.Log("[Menu] GOUGH ST. NIGHT " + (on ? "on" : "off") + ": looks "
        + string.Join(",", looks));
  }

  // ---- the run from the far side ---------------------------------------------

  RunMode lastMode;

  /// <summary>
  /// Runs only while riding; it rebinds to a new scorer when the rig changes and files results once
  /// per run.
  /// </summary>
  void WatchRun() {
    if (run.tracker != null && run.tracker.Scorer != boundScorer) {
      if (boundScorer != null) boundScorer.TrickAdded -= OnTrick;
      boundScorer = run.tracker.Scorer;
      if (boundScorer != null) boundScorer.TrickAdded += OnTrick;
      career?.Dispose();
      career = boundScorer != null && run.rider != null
          ? new CareerHookup(run.rider, boundScorer, () => run.RunTime, null) : null;
      careerRun = -1; // the new rig's first restart is not seen from here
    }
    if (career != null) {
      // The career hookup restarts once for each new run id, then ticks every frame.
      if (run.RunId != careerRun) {
        careerRun = run.RunId;
        career.Restart();
      }
      career.Tick();
    }
    // Per-run facts are cleared as soon as a new run id is seen.
    if (run.RunId != factsRun) {
      factsRun = run.RunId;
      facts[0] = default;
    }
    // Acts only on the frame the mode turns to Results, not on every frame it stays there.
    if (run.Mode == RunMode.Results && lastMode != RunMode.Results) {
      var f = facts[0];
      f.underPar = run.MadeTrain;
      f.finalScore = run.FinalScore;
      // A local round counts as online here: no station board entry and no gear.
      bool online = run.LocalRound || (OnlineRoundOn != null && OnlineRoundOn());
      if (online) Debug.Log("[Online] the run at the line: a round's run, not on the station's board, no gear earned");
      else RecordRunAtLine();
      List<ItemDef> got = online ? new List<ItemDef>() : GearUnlocks.Earned(Model.Catalogue, Model.Save, f);
      if (got.Count > 0) {
        Model.Earn(got);
        foreach (ItemDef d in got) Debug.Log("[Menu] earned " + d.Name + " (" + GearUnlocks.Words(d.EarnedBy) + ")");
      }
      // The career finish comes before the event, so subscribers see it done.
      FinishCareer(online);
      RaiseRunResults(run, online);
    }
    lastMode = run.Mode;
  }

  /// <summary>The run that just ended, into the career rules and the save.
  /// A run on another street does not count.</summary>
  void FinishCareer(bool online) {
    // Nothing counts without a hookup or off the first street.
    if (career == null) return;
    if (Model.Street != 0) {   // the ticks track Gough's spots: another street's run is none
      Debug.Log("[Career] a run on " + Model.StreetName
          + ": the career's spots are Gough's; nothing counted");
      return;
    }
    RunKind kind = OnlineRoundOn != null && OnlineRoundOn() ? RunKind.Online
        : run.LocalRound ? RunKind.Local : RunKind.Solo;
    // A throw is logged and swallowed, so WatchRun still raises RunResults.
    try {
      RunReport report = career.Finish(Model.Save, kind, run.MadeTrain, false);
      LastCareer = report;
      LastCareerRun = run.RunId;
      Debug.Log("[Career] " + kind + " run " + run.RunId + ": +" + report.Xp.Total + " XP, "
          + "level " + report.LevelAfter + ", tier " + report.TierAfter
          + ", " + report.Ticks.NewTicks.Count + " new challenges, "
          + report.DailiesDone.Count + " dailies, " + report.Earned.Count + " dropped");
      // Called only after a report was made, so the model stores the updated career.
      Model.KeepCareer();
    } catch (Exception e) {
      Debug.LogWarning("[Career] the run was not counted: " + e.GetType().Name
          + ": " + e.Message);
    }
  }

  /// <summary>
  /// Resets the facts itself, since a trick can arrive before WatchRun has seen the new run id.
  /// </summary>
  void OnTrick(TrickEvent e, int points) {
    if (run.RunId != factsRun) {
      factsRun = run.RunId;
      facts[0] = default;
    }
    switch (e.family) {
      case TrickFamily.Rail: facts[0].slide = true; break;
      case TrickFamily.Spin: facts[0].spin = true; break;
      case TrickFamily.Grab: facts[0].grab = true; break;
      case TrickFamily.Butter: facts[0].butter = true; break;
    }
    // A trick of another family done with a spin also marks the spin.
    if (e.withSpin) facts[0].spin = true;
  }

  // ---- the shelf and the menu's screen ----------------------------------------

  void SetUpTapes() {
    // Without -tapesDir the shelf sits beside the save. Example: SavePath "/d/rider.json" gives
    // "/d/Tapes".
    string folder = Arg("-tapesDir");
    if (folder == null) folder = Path.Combine(!string.IsNullOrEmpty(SavePath)
        ? Path.GetDirectoryName(Path.GetFullPath(SavePath)) : Application.persistentDataPath, "Tapes");
    else folder = Path.GetFullPath(folder);
    // Films are cut automatically with a window or under -filmTapes; cutting needs the native
    // encoder and no -tapesNoCutter.
    Shelf = new TapeShelf(folder) {
      AutoCut = !Application.isBatchMode || Array.IndexOf(args, "-filmTapes") >= 0,
      CanCut = NativeFilmEncoder.Available(out string cutterWhy)
          && Array.IndexOf(args, "-tapesNoCutter") < 0,
      Executable = Application.isEditor ? null
          : Environment.ProcessPath,
      Build = Application.isEditor ? null
          : Application.version + " " + Application.buildGUID,
    };
    TapeShelf.Instance = Shelf;
    // Only a named folder is pushed to the recorder.
    if (Arg("-tapesDir") != null && RunRecorder.Instance != null)
      RunRecorder.Instance.FolderOverride = folder;
    Shelf.Refresh();
    Shelf.QueueWaiting();
    Model.Shelf = Shelf;
    // Unhooked in OnDestroy.
    RunRecorder.TapeWritten += Shelf.Added;
    Film = gameObject.AddComponent<FilmScreen>();
    Film.Units = ViewUnits;
    ShopTv = gameObject.AddComponent<ShopScreen>();
    ShopTv.Shelf = Shelf;
    // Removed in OnDestroy only if still this method.
    GameMusic.Place = MusicPlace;
    Debug.Log("[Tapes] the shelf: " + folder + ", " + Shelf.Entries.Count + " tapes; films "
        + (Shelf.AutoCut ? "cut by this session" : "not cut by this session (no window; -filmTapes asks)")
        + (Shelf.CanCut ? "; the cutter: " + cutterWhy : "; no cutter (" + cutterWhy + "; or -tapesNoCutter): tapes are kept, not cut"));
  }

  /// <summary>Where the music is: the menu, the station, the booth's distance,
  /// riding, paused or the results.</summary>
  MusicMix.Inputs MusicPlace() => new MusicMix.Inputs {
    menu = run.Held && Model != null && Model.Route != MenuRoute.Main && Model.Route != MenuRoute.Station,
    station = run.Held && Model != null && Model.Route == MenuRoute.Station,
    boothDistance = run.Held && Model != null && Model.Route == MenuRoute.Station
        && Stage != null ? Stage.BoothDistance : float.NaN,
    riding = !run.Held && run.Mode == RunMode.Riding,
    paused = !run.Held && run.Mode == RunMode.Paused,
    results = !run.Held && run.Mode == RunMode.Results,
  };

  // The menu's film screen: its sheet raised, the game's driver playing on it.
  void SyncFilm() {
    // A stop is honoured only while the film plays and the model has turned it off; a play needs
    // the film on and something chosen.
    if (Film == null) return;
    if (Model.StopFilm.Take(ref seenStop) > 0 && Film.Playing && !Model.FilmOn) Film.Stop(true);
    if (Model.PlayFilm.Take(ref seenPlay) > 0 && Model.FilmOn && Model.Playing != null)
      Film.Play(Model.Playing, Model.FilmEnded);
  }

  /// <summary>
  /// Lets the shelf finish its own work as the game quits.
  /// </summary>
  void OnApplicationQuit() { Shelf?.Quit(); }

  /// <summary>
  /// Undoes every hook Start made, so a flow destroyed early leaves nothing subscribed.
  /// </summary>
  void OnDestroy() {
    if (Shelf != null) RunRecorder.TapeWritten -= Shelf.Added;
    TearDownStation();
    if (GameMusic.Place == MusicPlace) GameMusic.Place = null;
    if (run != null) run.MainMenuRequested -= ToMainMenu;
    if (boundScorer != null) boundScorer.TrickAdded -= OnTrick;
    career?.Dispose();
    input.Release();
    View?.Close();
    if (Instance == this) Instance = null;
  }

  /// <summary>
  /// With the shop the return is taped as MENU; without it the menu opens straight.
  /// </summary>
  void ToMainMenu() {
    if (!run.Held) run.Hold();
    OpenMenu(Stage.UsesShop ? MenuWord : null);
  }

  /// <summary>Bring the menu up: through a wipe if a tape word is given, or
  /// straight otherwise.</summary>
  void OpenMenu(string tapeWord = null) {
    // Same order as the other switches: wipe, leave the station, enter the shop, leave the street
    // place, then pose the rig at spawn.
    Stopwatch steps = Stopwatch.StartNew();
    if (tapeWord != null) PictureWipe.Run(Stage.Camera);
    double wiped = steps.Elapsed.TotalMilliseconds;
    if (StationLook.Inside) StationLook.Leave();
    double left = steps.Elapsed.TotalMilliseconds;
    if (Stage.UsesShop) ShopLook.Enter(); // before the pose: the rider waits by the door
    double entered = steps.Elapsed.TotalMilliseconds;
    PlaceBoot.Leave();
    Stage.Hold(run.spawn);
    double posed = steps.Elapsed.TotalMilliseconds;
    // Step times are logged only for taped openings.
    if (tapeWord != null) Debug.Log(StepTimes(MenuWord, wiped, left, entered, posed));
    Model.OpenMain();
    openedFrame = Time.frameCount; // the press that opened the door is not its own first input
    input.Clear();
    picture = MenuPicture.World;
    cameraSlot = -2;
    // A cut forces the camera to the menu's shot at once.
    Sync(cut: true);
    if (tapeWord != null) Tape(tapeWord);
  }

  /// <summary>
  /// The argument after the flag, or null when the flag is missing or last; a following flag is
  /// returned as it stands.
  /// </summary>
  string Arg(string flag) {
    int i = Array.IndexOf(args, flag);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
  }

  /// <summary>The step log: the cumulative times of a switch's steps.</summary>
  internal static string StepTimes(string way, params double[] at) {
    // Example: StepTimes("RIDE", 1.23, 4.5) gives "[Flow] RIDE steps ms (cumulative): 1.2 4.5".
    var b = new StringBuilder("[Flow] ").Append(way).Append(" steps ms (cumulative):");
    foreach (double t in at) b.Append(' ').Append(t.ToString("0.0", CultureInfo.InvariantCulture));
    return b.ToString();
  }

  void Tape(string word) {
    Model.Tape(word);
    // Whatever Model.Wiped counts after the tape is marked seen, so Sync does not run the wipe a
    // second time.
    seenWipe = Model.Wiped.Count;
    Debug.Log("[Menu] the tape " + word + ": " + (StationLook.Inside ? "down to the station"
        : ShopLook.Inside ? "into the shop" : "out to the street") + " (wipe " + PictureWipe.Count + ")");
  }

  void Update() {
    if (Model == null) return;
    // The prewarm step is skipped while a wipe runs.
    if (!PictureWipe.Running) SnowPrewarm.Step();
    if (Shelf != null) {
      Shelf.Tick(Time.realtimeSinceStartup);
      Model.ShelfStep();
    }
    if (run.Held) {
      // Buttons are read one frame after the screen opens, and not while the
      // keys are taken, a round holds them or the game draws main.
      bool routeButtons = shotsDir == null && Time.frameCount != openedFrame;
      if (routeButtons && KeysTaken != null && KeysTaken()) routeButtons = false;
      if (routeButtons && IsVeiled) routeButtons = false;
      if (routeButtons && Model.Route == MenuRoute.Main && MainByGame) routeButtons = false;
      if (routeButtons) {
        ControlFamilyReader.Poll(Keys);
        // Any family other than the keyboard reads as a stick.
        bool istick = Keys.Family != ControlFamily.Keyboard;
        Model.Step(input.Read(istick, UiClock.Now));
      }
      // Sync runs even on frames that read no buttons, so requests and camera changes still apply.
      Sync(false);
    } else WatchRun();
  }

  /// <summary>
  /// Order: film, RIDE, WATCH, station; a ride, watch or handled station frame ends the call before
  /// the menu camera is touched.
  /// </summary>
  void Sync(bool cut) {
    SyncFilm();
    if (Model.RideChosen.Take(ref seenRide) > 0) { Ride(); return; }
    if (Model.WatchChosen.Take(ref seenWatch) > 0) { Watch(); return; }
    if (SyncStation()) return;
    if (Model.Wiped.Take(ref seenWipe) > 0) PictureWipe.Run(Stage.Camera);
    if (Model.Picture != picture) {
      picture = Model.Picture;
      // A picture change cuts the camera, except in the shop where the move stays.
      if (!Stage.InShop) cut = true;
    }
    Stage.SetClose(picture == MenuPicture.RiderClose);
    // Gear slots pick the shot only on the Rider route; elsewhere -2 gives the menu shot.
    int wanted = Model.Route == MenuRoute.Rider ? Model.CameraSlot : -2;
    if (wanted != cameraSlot || cut) {
      cameraSlot = wanted;
      Stage.Look(ShotOf(wanted), cut);
    }
    // The dresser is wearing what was confirmed, wherever the player is.
    if (Model.WearVersion != wearVersion) {
      wearVersion = Model.WearVersion;
      Stage.Wardrobe?.Wear(Model.Catalogue, Model.Wearing);
    }
  }

  /// <summary>
  /// -2 is the menu shot, any other negative the rider; headphones and beanie share the goggles
  /// shot.
  /// </summary>
  MenuStage.Shot ShotOf(int slot) {
    if (slot == -2) return MenuStage.Shot.Menu;
    if (slot < 0) return MenuStage.Shot.Rider;
    switch (Model.SlotAt(slot).Kind) {
      case SlotKind.Goggles: return MenuStage.Shot.Goggles;
      case SlotKind.Headphones: return MenuStage.Shot.Goggles;
      case SlotKind.Jacket: return MenuStage.Shot.Jacket;
      case SlotKind.Beanie: return MenuStage.Shot.Goggles;
      default: return MenuStage.Shot.Board;
    }
  }

  /// <summary>WATCH: the train intro, or Gough's own intro before its run.</summary>
  void Watch() {
    // The intro row plays the train; anything else rides Gough with its own intro.
    if (Model.Watched == SettingRow.WatchIntro) {
      Debug.Log("[Menu] WATCH INTRO");
      PlayTrain(null);
      return;
    }
    Debug.Log("[Menu] WATCH GOUGH INTRO");
    // Either Gough key keeps its choice; any other street is switched to Gough first.
    if (Model.ChoiceKey != Intro && Model.ChoiceKey != "gough-night")
      Model.SetStreet(Intro, false);
    // Set only for the Ride call, so its intro plays even when already seen.
    watchGough = true;
    Ride();
    watchGough = false;
  }

  /// <summary>A first ride on Gough gets its intro first; seen once, under
  /// the ride's key.</summary>
  bool FirstRideOpening() {
    // Gough only, once, never in sessions, never while a reel runs, and in batch mode only under
    // -intro unless watched.
    string id = Model.ChoiceKey;
    if (id != Intro && id != "gough-night") return false;
    if (Model.IntroSeen(Intro) && !watchGough) return false;  // watched or ridden
    if (LocalSession.Current != null || (OnlineSessionOn != null && OnlineSessionOn())) return false;
    if (IntroReel.Running != null) return false;
    if (Application.isBatchMode && Array.IndexOf(Environment.GetCommandLineArgs(), "-intro") < 0 && !watchGough)
      return false;
    return true;
  }

  /// <summary>RIDE: the confirmed outfit onto the rider, the street applied,
  /// the run released (after the opening, on a first ride).</summary>
  public void Ride() {
    // Leaving the shop adds the wipe, the shop exit and the held brief before the usual steps.
    bool out_of_shop = Stage.InShop;
    Stopwatch steps = Stopwatch.StartNew();
    double afterWear = 0, afterLeave = 0;
    if (out_of_shop) {
      PictureWipe.Run(Stage.Camera);
      afterWear = steps.Elapsed.TotalMilliseconds;
      ShopLook.Leave();
      afterLeave = steps.Elapsed.TotalMilliseconds;
      StreetHudModel.HoldNextBrief = BriefHold;
    }
    Stage.Wardrobe?.Wear(Model.Catalogue, Model.Worn);
    ApplyStreet();
    double beforeRelease = steps.Elapsed.TotalMilliseconds;
    // With the opening, the restart and release wait for the reel's end callback, which also marks
    // the intro seen.
    if (FirstRideOpening()) {
      watchGough = false;
      IntroReel.Play(Intro, Model.StreetNight, skipped => {
        Model.SeeIntro(Intro);
        run.Restart();
        Stage.Release();
        Debug.Log("[Menu] the opening " + (skipped ? "skipped" : "played") + "; the run starts");
      });
      if (out_of_shop) Tape(RideWord);
      Debug.Log("[Menu] RIDE: run " + run.RunId + " wearing " + Model.Worn + (out_of_shop ? ", out of the shop" : "") + "; the opening first");
      return;
    }
    // Restart before Release, so the rig is freed into a fresh run.
    run.Restart();
    double afterRestart = steps.Elapsed.TotalMilliseconds;
    Stage.Release();
    double afterResume = steps.Elapsed.TotalMilliseconds;
    if (out_of_shop) Tape(RideWord);
    Debug.Log("[Menu] RIDE: run " + run.RunId + " wearing " + Model.Worn + (out_of_shop ? ", out of the shop" : ""));
    Debug.Log(StepTimes(RideWord, afterWear, afterLeave, beforeRelease, afterRestart, afterResume, steps.Elapsed.TotalMilliseconds));
  }

  // ---- the game's first moment: the intro ------------------------------------

  public const string GameIntroKey = "train";
  /// <summary>
  /// Needed for the train intro to play in batch mode.
  /// </summary>
  public const string GameIntroFlag = "-gameIntro";

  /// <summary>The train intro, played until seen.</summary>
  bool GameIntro() {
    // Seen once, then never again; captures, an opening already running and connected rigs skip
    // it.
    if (Model.IntroSeen(GameIntroKey)) return false;
    if (shotsDir != null || Opening.Current != null) return false;
    // A connected rig rides at once.
    if (LocalSession.Current != null || (OnlineSessionOn != null && OnlineSessionOn())) return false;
    foreach (string a in args) {
      // Session and opening flags on the command line skip it too.
      if (a == "-host" || a == "-join" || a.StartsWith("-online", StringComparison.Ordinal) || a.StartsWith("-local", StringComparison.Ordinal) || a.StartsWith("-split", StringComparison.Ordinal))
        return false;
      if (a == "-trainOpening" || a == "-trainOpeningPlay") return false;
    }
    if (Application.isBatchMode && Array.IndexOf(args, GameIntroFlag) < 0) return false;
    // The intro is marked seen whether skipped or watched.
    PlayTrain((bool skippedOrDone) => Model.SeeIntro(GameIntroKey));
    return true;
  }

  /// <summary>
  /// The end callback reholds the run and opens the menu, unless the stage is gone.
  /// </summary>
  void PlayTrain(Action<bool> after) {
    Debug.Log("[Menu] the intro: the train");
    Opening.Play(Stage, run, () => {
      after?.Invoke(true);
      if (Stage == null) return; // the scene ended under the intro
      if (!run.Held) run.Hold(); // the opening drops the run at its end; the menu holds it again
      OpenMenu(null);
      Debug.Log("[Menu] the intro over; on the main menu");
    });
  }

  /// <summary>
  /// Set only around the Ride call inside Watch.
  /// </summary>
  bool watchGough;
  const string Intro = "gough";
  /// <summary>
  /// The recorder's own Writes value and whether it has been read; see ApplyStreet.
  /// </summary>
  bool tapesWrote, tapesWroteKnown;

  // ---- the stills ---------------------------------------------------------------

  /// <summary>The binder's frame, with the recording's clock held to the
  /// storyboard's start.</summary>
  internal void BinderStep() {
    // Nothing is sent before the model and binder exist, or while the storyboard still waits.
    if (Model == null || Binder == null) return;
    if (storyWaiting) return;
    if (View is RecordingMenuView recording) {
      // Recorded times count from the storyboard's zero, not from launch.
      recording.Recording.Now = UiClock.Now - clockZero;
      recording.Recording.Frame = Time.frameCount - frameZero;
    }
    Binder.Frame();
    // The view advances by the clock's step after the binder has sent its frame.
    View.Advance(UiClock.Step());
  }

  /// <summary>The light of the street and the shop, in one line.</summary>
  public static string StreetLight() {
    // All numbers use the invariant culture, so logs compare across machines.
    CultureInfo ic = CultureInfo.InvariantCulture;
    string C(Color color) {
      return string.Format(ic, "({0:0.0000} {1:0.0000} {2:0.0000})", color.r, color.g, color.b);
    }
    string L(Light light) {
      if (light == null) return "none";
      return string.Format(ic, "{0:0.0000} {1} rot {2:F3} {3}", light.intensity, C(light.color),
          light.transform.rotation.eulerAngles, light.enabled ? "on" : "off");
    }
    var b = new StringBuilder();
    b.AppendFormat(ic, "ambient {0} sky {1} equator {2} ground {3} intensity {4:0.0000}; reflection {5:0.0000}; fog {6} {7} density {8:0.00000}",
        RenderSettings.ambientMode, C(RenderSettings.ambientSkyColor), C(RenderSettings.ambientEquatorColor),
        C(RenderSettings.ambientGroundColor), RenderSettings.ambientIntensity, RenderSettings.reflectionIntensity,
        RenderSettings.fog ? "on" : "off", C(RenderSettings.fogColor), RenderSettings.fogDensity);
    ShopRoot shop = ShopRoot.Instance;
    // With a shop its own lights, snow and interior are listed; otherwise the scene's sun.
    if (shop != null) {
      b.Append("; sun ").Append(L(shop.sun)).Append("; key ").Append(L(shop.riderKey)).Append("; rim ").Append(L(shop.riderRim));
      b.Append("; snowfall ").Append(shop.snowfall != null ? (shop.snowfall.isPlaying ? "falling" : "stopped") : "none");
      b.Append("; shop inside ").Append(ShopLook.Inside)
          .Append(", interior ").Append(shop.interior != null && shop.interior.activeSelf ? "on" : "off")
          .Append(", volume ").Append(shop.volume != null && shop.volume.enabled ? "on" : "off");
    } else {
      b.Append("; sun ").Append(L(RenderSettings.sun)).Append("; no shop");
    }
    return b.ToString();
  }

  /// <summary>
  /// A scripted press is stepped and synced at once, without the opening-frame delay real buttons
  /// get.
  /// </summary>
  void Press(MenuPresses p) {
    Model.Step(p);
    Sync(false);
  }

  /// <summary>
  /// Nothing is written without a camera; otherwise a PNG, two log lines and a csv row.
  /// </summary>
  void Shoot(OffscreenCapture capture, StringBuilder csv, string name, string what) {
    Camera cam = Stage.Camera;
    if (cam == null) return;
    capture.RenderPng(cam, Path.Combine(shotsDir, name + ".png"), true);
    Stage.Frame(Stage.Current, out Vector3 eye, out Vector3 aim, out float fov);
    Debug.Log(string.Format(CultureInfo.InvariantCulture,
        "[Menu] still {0}: camera {1:F2} looking {2:F2} fov {3:0} (the shot's eye {4:F2}, aim {5:F2}, fov {6:0})",
        name, cam.transform.position, cam.transform.forward, cam.fieldOfView, eye, (aim - eye).normalized, fov));
    Debug.Log("[Menu] still " + name + ": " + Stage.Where());
    csv.Append(name).Append(".png,").Append(Stage.Current).Append(",\"").Append(what).Append("\"\n");
  }

  /// <summary>-menuStoryboard: the scripted presses over the menu, a still
  /// at each asked time, the layout check, the wipe measure and what the
  /// binder sent, then quit.</summary>
  IEnumerator Storyboard() {
    // The storyboard's own rate sets game time per frame, so its press times map to frame numbers.
    Time.captureFramerate = MenuStoryboard.Rate;
    Application.runInBackground = true;
    OffscreenCapture capture = null;
    var csv = new StringBuilder("still,shot,what\n");
    List<float> times = MenuStoryboard.ParseShots(args);
    var frames = new List<int>();
    foreach (float t in times) frames.Add(MenuStoryboard.FrameOf(t));
    // Tells whether the menu's file is drawn over the stills or only the game's pictures.
    bool drawn = View is RecordingMenuView drawnView && drawnView.Drawn != null;
    int stills = 0;
    // -menuLayoutCheck names the check time in seconds; 2.7 s otherwise.
    float checkAt = float.TryParse(Arg("-menuLayoutCheck"), NumberStyles.Float,
        CultureInfo.InvariantCulture, out float asked) ? asked : 2.7f;
    int checkFrame = MenuStoryboard.FrameOf(checkAt);
    int shopFrame = MenuStoryboard.FrameOf(MenuStoryboard.BackToMenu);
    var wipe = new WipeMeasure(shotsDir, Arg("-menuStoryboardFrames"));
    var lines = new StringBuilder("# still shot: the free region it keeps its subject in, the subject's box and the face (chin to hairline) in artboard units; the blocks it keeps off\n");
    try {
      Vector2Int size = LookViews.ParseSize(Arg("-stillSize"), new Vector2Int(1920, 1080));
      capture = new OffscreenCapture(size.x, size.y);
      var endOfFrame = new WaitForEndOfFrame();
      // Two seconds of warm-up, then both clocks are zeroed and the binder starts.
      for (int f = 0; f < 120; f++) yield return null;
      clockZero = UiClock.Now;
      frameZero = Time.frameCount;
      storyWaiting = false;
      const float length = MenuStoryboard.Length;
      Debug.Log("[Menu] storyboard: " + MenuStoryboard.Script.Length + " presses over " + length
          + " s, " + times.Count + " stills into " + shotsDir
          + (drawn ? ", the menu's file over them" : ", no menu file: the game's pictures only"));
      int last = MenuStoryboard.FrameOf(length);
      Action render = () => capture.Render(Stage.Camera, false);
      for (int frame = 0; frame <= last; frame++) {
        foreach (MenuPresses p in MenuStoryboard.PressesAt(frame)) Press(p);
        // With the shop, the scripted return frame brings the menu back if the run was released.
        if (Stage.UsesShop && frame == shopFrame && !run.Held) ToMainMenu();
        yield return endOfFrame;
        for (int i = 0; i < frames.Count; i++) {
          if (frames[i] != frame) continue;
          string at = times[i].ToString("0.0##", CultureInfo.InvariantCulture);
          Shoot(capture, csv, "t_" + at, at + " s: " + Place + ", " + Model.Route
              + (Model.Route == MenuRoute.Rider ? " tab " + Model.Tab + (Model.InOptions ? " options" : "") : ""));
          lines.Append("t_").Append(at).Append(' ').Append(ShotLine()).Append('\n');
          stills++;
        }
        // The layout check runs once, only with a drawn view that can check itself and a camera.
        if (frame == checkFrame && View is RecordingMenuView layoutView
            && layoutView.Drawn is IMenuLayoutCheck check && Stage.Camera != null) {
          bool ok = check.CheckLayout(render, out string why);
          string line = "layout check at " + checkAt.ToString("0.0##", CultureInfo.InvariantCulture)
              + " s (" + Place + "): " + (ok ? "PASS" : "FAIL") + ", " + why;
          File.WriteAllText(Path.Combine(shotsDir, "layout.txt"), line + "\n");
          if (ok) Debug.Log("[Menu] " + line);
          else Debug.LogWarning("[Menu] " + line);
        }
        if (wipe.Wants(frame) && Stage.Camera != null)
          wipe.Frame(capture, Stage.Camera, frame, ViewUnits());
        // No extra frame after the last one, so the files are written straight away.
        if (frame < last) yield return null;
      }
      File.WriteAllText(Path.Combine(shotsDir, "stills.csv"), csv.ToString());
      if (Stage.UsesShop)
        lines.Append("# the shop's camera stood inside a solid of the room in ").Append(Stage.CameraInSolidFrames)
            .Append(" frames").Append(Stage.CameraInSolidFrames > 0 ? " (" + Stage.CameraInSolidWhere + ")" : "")
            .Append('\n');
      File.WriteAllText(Path.Combine(shotsDir, "shots.txt"), lines.ToString());
      if (wipe.Any) {
        if (wipe.Finish(out string measured)) Debug.Log("[Menu] wipe measured: " + measured);
        else Debug.LogWarning("[Menu] wipe measured: " + measured);
      }
      if (View is RecordingMenuView sent) {
        // UTF-8 with no byte-order mark.
        using (var writer = new StreamWriter(Path.Combine(shotsDir, "sent.txt"), false, new UTF8Encoding(false)))
          sent.Recording.WriteTimeline(writer);
        int fires = 0;
        foreach (HudRecordingSink.Entry entry in sent.Recording.Entries)
          if (entry.IsFire) fires++;
        Debug.Log("[Menu] storyboard done: " + stills + " stills, " + sent.Recording.Entries.Count
            + " sets and fires sent (" + fires + " fires), the save (" + Model.Name.Shown + ", "
            + Model.Worn + "), in " + shotsDir);
      }
    } finally {
      wipe.Dispose();
      capture?.Dispose();
    }
    Application.Quit();
  }

  /// <summary>-menuShots: a still of every screen the main menu opens and of every gear slot's
  /// shot, each with where it keeps its subject (shots.txt) and its row in stills.csv, then quit.</summary>
  IEnumerator Shots() {
    // Same 60-frame pace and 2 s warm-up as the station stills.
    Time.captureFramerate = 60;
    Application.runInBackground = true;
    OffscreenCapture capture = null;
    var csv = new StringBuilder("still,shot,what\n");
    var lines = new StringBuilder();
    try {
      Vector2Int size = LookViews.ParseSize(Arg("-stillSize"), new Vector2Int(1920, 1080));
      capture = new OffscreenCapture(size.x, size.y);
      var endOfFrame = new WaitForEndOfFrame();
      for (int f = 0; f < 120; f++) yield return null;
      // From RIDE in focus, each press down moves to the next screen: in, a still, back out.
      string[] screens = { "main", "rider", "gear", "tapes", "settings" };
      for (int i = 0; i < screens.Length; i++) {
        if (i > 0) {
          Press(new MenuPresses { vertical = 1 });
          yield return null;
          Press(new MenuPresses { confirm = true });
        }
        // The gear screen gets a still for each slot, stepping down; the others get one.
        int slots = screens[i] == "gear" ? Model.SlotCount : 1;
        for (int slot = 0; slot < slots; slot++) {
          if (slot > 0) Press(new MenuPresses { vertical = 1 });
          for (int f = 0; f < 40; f++) yield return null;
          yield return endOfFrame;
          string name = "s_" + i + "_" + screens[i] + (slots > 1 ? "_" + slot : "");
          Shoot(capture, csv, name, screens[i].ToUpperInvariant() + ": " + Place + ", " + Model.Route);
          lines.Append(name).Append(' ').Append(ShotLine()).Append('\n');
        }
        if (i > 0) {
          Press(new MenuPresses { back = true });
          for (int f = 0; f < 20; f++) yield return null;
        }
      }
      File.WriteAllText(Path.Combine(shotsDir, "stills.csv"), csv.ToString());
      File.WriteAllText(Path.Combine(shotsDir, "shots.txt"), lines.ToString());
      // The csv has a header and ends with a newline, so two pieces of the split are not stills.
      Debug.Log("[Menu] shots done: " + (csv.ToString().Split('\n').Length - 2) + " stills in " + shotsDir);
    } finally {
      capture?.Dispose();
    }
    Application.Quit();
  }

  /// <summary>Where the current shot keeps its subject, and what it touches.</summary>
  string ShotLine() {
    // Rectangles print as whole units, min corner then max corner.
    string R(Rect r) {
      return string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0})-({2:0}, {3:0})", r.xMin, r.yMin, r.xMax, r.yMax);
    }
    MenuStage.Shot shot = Stage.Current;
    Vector2 units = ViewUnits();
    Rect region = Stage.RegionOf(shot);
    // A shot the stage cannot measure is reported as such and nothing else.
    if (!Stage.Measure(shot, out Rect subject, out float face)) return shot + ": not measured";
    Binder.CurrentPrompts(out string[] left, out string[] right);
    Rect prompts = MenuLayout.PromptsBox(units, left, right);
    var blocks = new List<(string, Rect)>();
    // On the Rider route the list, panel and prompts blocks come from PutPlace; elsewhere the
    // prompts and, when open, the controls sheet.
    if (Model.Route == MenuRoute.Rider) {
      Rect[] placed = PutPlace.Blocks(units, prompts);
      blocks.Add(("list", placed[0]));
      blocks.Add(("panel", placed[1]));
      blocks.Add(("prompts", placed[2]));
    } else {
      blocks.Add(("prompts", prompts));
      if (Model.ControlsOpen) blocks.Add(("sheet", MenuLayout.Sheet(units)));
    }
    var touches = new StringBuilder();
    foreach ((string name, Rect box) in blocks)
      if (box.Overlaps(subject)) touches.Append(touches.Length > 0 ? ", " : "").Append(name);
    string where = shot == MenuStage.Shot.Menu ? "free space"
        : region == MenuLayout.Gap(units, left, right) ? "between the list and the panel" : "under the list";
    // Inside allows one unit of slack on every side, and a region with no width is never inside.
    bool inside = region.width > 0f && subject.xMin >= region.xMin - 1f && subject.xMax <= region.xMax + 1f
        && subject.yMin >= region.yMin - 1f && subject.yMax <= region.yMax + 1f;
    return string.Format(CultureInfo.InvariantCulture, "{0} on {1:0}x{2:0}: {3} {4}; subject {5}{6}; inside {7}; touches {8}",
        shot, units.x, units.y, where, R(region), R(subject),
        face > 0f && shot != MenuStage.Shot.Menu
            ? string.Format(CultureInfo.InvariantCulture, ", face {0:0} units = {1:0.000} of the height", face, face / units.y)
            : "",
        inside ? "yes" : "NO", touches.Length > 0 ? touches.ToString() : "nothing");
  }

  /// <summary>
  /// -2 is never an offer, so the walk's first frame always logs.
  /// </summary>
  int walkSaid = -2;
  /// <summary>
  /// -1 matches no model version, so the first Regions call always computes.
  /// </summary>
  int regionVersion = -1;
  ControlFamily regionFamily;
  bool regionPad;
  Vector2 regionUnits;
  bool regionSheet;
  Rect menuRegion;
  /// <summary>The menu's region as last measured on Main.</summary>
  Rect mainRegion;
  Rect[] gapRegions;
}
}
