using System;
using System.Collections.Generic;
using System.Globalization;
using NorvaLor.Career;
using NorvaLor.Online;
using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>Writes the menu's words, colours and states into the Runtime Variables.</summary>
    public sealed partial class MenuBinder
    {
        public const char LineBreak = '\n';
        public const string RiderTabLine = "THE RIDER IN EVERY RUN SO FAR";
        public const string StationSubWords = "PINK — ORANGE — YELLOW — CYAN LINES";
        public const string EarthWaiting = "ON THE PHONE TO THE DRONE";
        public const string EarthDone = "CUT AND IN THE CAN";
        public const string NotYet = "NOT YET";
        public const string Join = " — ";

        /// <summary>The longest the tapes line on the front menu may run.</summary>
        public const int MaxTapesLine = 25;
        /// <summary>The column the settings line wraps to.</summary>
        public const int MaxSettingsLine = 14;

        public static readonly string[] MenuWordsForLine = { "DROP IN FROM HERE", "WHO RIDES — ", "", "NOTHING ON TAPE YET", "" };
        static readonly string[] CountWords = { "NO", "ONE", "TWO", "THREE", "FOUR" };

        public static readonly string[] StationHints =
        { "TONIGHT'S BEST RUNS", "ON TILL THE LAST TRAIN", "BACK UP TO THE TOP", "BACK UP INTO THE SHOP" };

        static readonly string[] StationTitles = { "GOUGH ST. — BOARD", "GOUGH ST. — BOOTH" };

        /// <summary>The title shown for a given offer.</summary>
        public static string WalkTitle(int offer) =>
            offer == 0 ? StationTitles[0] :
            offer == 1 ? StationTitles[1] :
            offer == 2 ? "GOUGH ST. — THE STAIR" :
            offer == 3 ? "GOUGH ST. — WAY OUT" : "GOUGH ST.";

        // The table. What the menu says about itself: every entry, its kind, and the screen it belongs to.
        const HudKind S = HudKind.String, Num = HudKind.Number, B = HudKind.Boolean, T = HudKind.Trigger, C = HudKind.Color;
        /// <summary>
        /// Static initializers run in the order they are written, so this list and the index below
        /// must stay above every N call. If they were moved lower, the first N would find them null
        /// and the type would fail to initialize.
        /// </summary>
        static readonly List<(string name, HudKind kind)> table = new();
        static readonly Dictionary<string, int> index = new(StringComparer.Ordinal);
        enum Screen : byte { None, Main, Rider, Settings }
        static Screen[] owner;

        /// <summary>What is on which screen, and what each command is called: free of Unity.</summary>
        public static IReadOnlyList<(string name, HudKind kind)> Names => table;
        /// <summary>
        /// The returned position is the entry's slot in every per-entry array. A repeated name
        /// would add a second row, and the index would point at the later one.
        /// </summary>
        static int N(string name, HudKind kind) { index[name] = table.Count; table.Add((name, kind)); return table.Count - 1; }
        // The arrays. Sized from the table so the index of an entry is its place; a row counter must agree or it reads the wrong slot.
        static int[] Rows(string pre, string post, int count, HudKind kind)
        { var a = new int[count]; for (int i = 0; i < count; i++) a[i] = N(pre + i + post, kind); return a; }

        static readonly int menuOn = N("menuOn", B), riderOn = N("riderOn", B), tapesOn = N("tapesOn", B), settingsOn = N("settingsOn", B),
            dimOn = N("dimOn", B), inOptions = N("inOptions", B), cardNotYet = N("cardNotYet", B), confirmOn = N("confirmOn", B),
            nameEditOn = N("nameEditOn", B), pickerOn = N("pickerOn", B), setHudSizeOn = N("setHudSizeOn", B), setOldHudOn = N("setOldHudOn", B),
            setSoundOn = N("setSoundOn", B), setVolumeOn = N("setVolumeOn", B), setControlsOn = N("setControlsOn", B), oldHud = N("oldHud", B),
            soundOn = N("soundOn", B), controlsOn = N("controlsOn", B), setMusicOn = N("setMusicOn", B), musicOn = N("musicOn", B);
        static readonly int[] riderRowOn = Rows("rider", "On", 4, B), riderRiding = Rows("rider", "Riding", 4, B),
            slotOn = Rows("slot", "On", 6, B), slotTrying = Rows("slot", "Trying", 6, B), slotChanged = Rows("slot", "Changed", 6, B),
            optOn = Rows("opt", "On", 4, B), tapeOn = Rows("tape", "On", 4, B), tapeNew = Rows("tape", "New", 4, B),
            tapeCutting = Rows("tape", "Cutting", 4, B);
        static readonly int filmOn = N("filmOn", B), stationOn = N("stationOn", B), stationBack = N("stationBack", B);
        static readonly int menuFocus = N("menuFocus", Num), menuHeight = N("menuHeight", Num), tab = N("tab", Num),
            riderFocus = N("riderFocus", Num), slotFocus = N("slotFocus", Num), optFocus = N("optFocus", Num), cardArt = N("cardArt", Num),
            putX = N("putX", Num), putY = N("putY", Num), putTagX = N("putTagX", Num), putTagY = N("putTagY", Num),
            setFocus = N("setFocus", Num), hudSizeStep = N("hudSizeStep", Num), volume = N("volume", Num), promptCount = N("promptCount", Num);
        static readonly int[] optState = Rows("opt", "State", 4, Num);
        static readonly int tapeFocus = N("tapeFocus", Num), stationFocus = N("stationFocus", Num);
        static readonly int[] tapeCut = Rows("tape", "Cut", 4, Num);
        static readonly int glowAmount = N("glowAmount", Num);
        static readonly int place = N("place", S), placeSub = N("placeSub", S), menuLine = N("menuLine", S), riderTab = N("riderTab", S),
            tabKeyLeft = N("tabKeyLeft", S), tabKeyRight = N("tabKeyRight", S), riderLine = N("riderLine", S), panelHead = N("panelHead", S),
            cardName = N("cardName", S), cardLine = N("cardLine", S), slotNote = N("slotNote", S), putName = N("putName", S),
            confirmWords = N("confirmWords", S), nameTyped = N("nameTyped", S), nameCount = N("nameCount", S),
            pickBefore = N("pickBefore", S), pickLetter = N("pickLetter", S), pickAfter = N("pickAfter", S),
            hudSize = N("hudSize", S), volumeWords = N("volumeWords", S), controlsDevice = N("controlsDevice", S),
            controlsActions = N("controlsActions", S), controlsKeys = N("controlsKeys", S), wipeWord = N("wipeWord", S);
        static readonly int[] riderName = Rows("rider", "Name", 4, S), slotName = Rows("slot", "Name", 6, S), slotItem = Rows("slot", "Item", 6, S),
            optName = Rows("opt", "Name", 4, S), promptKey = Rows("prompt", "Key", 5, S), promptWord = Rows("prompt", "Word", 5, S),
            tapeTitle = Rows("tape", "Title", 4, S), tapeLine = Rows("tape", "Line", 4, S);
        static readonly int earthLine = N("earthLine", S), filmTitle = N("filmTitle", S), stationHint = N("stationHint", S),
            stationLine = N("stationLine", S), stationSub = N("stationSub", S), stationTitle = N("stationTitle", S);
        static readonly int cardColorA = N("cardColorA", C), cardColorB = N("cardColorB", C), cardColorC = N("cardColorC", C),
            boardColorA = N("boardColorA", C), boardColorB = N("boardColorB", C), boardColorC = N("boardColorC", C),
            glow1 = N("glow1", C), glow2 = N("glow2", C), glow3 = N("glow3", C), glow4 = N("glow4", C);
        static readonly int focusMoved = N("focusMoved", T), refused = N("refused", T), tabSwitched = N("tabSwitched", T),
            cardChanged = N("cardChanged", T), putOn = N("putOn", T), wiped = N("wiped", T), promptsChanged = N("promptsChanged", T),
            letterIn = N("letterIn", T), letterOut = N("letterOut", T), letterPicked = N("letterPicked", T),
            nameKept = N("nameKept", T), valueChanged = N("valueChanged", T);

        // Who owns what. Triggers, the front screen's own entries and the prompt, tape, film and station
        // entries belong to no screen; the rest is told apart by its name or its prefix.
        static Screen[] BuildOwners()
        {
            var a = new Screen[table.Count];
            for (int i = 0; i < table.Count; i++)
            {
                string k = table[i].name;
                // The checks run in order and the first match wins. "settingsOn" is in
                // ItemsOfMain, so it never reaches the "set" prefix test, and "stationOn" stops at
                // the "station" prefix. Anything that matches nothing, such as "tab", "slot0On" or
                // "cardName", falls to Screen.Rider. Names in ItemsOfRider are held with the Main
                // screen.
                a[i] = table[i].kind == HudKind.Trigger || ItemsOfMain.Contains(k) || k.StartsWith("prompt", StringComparison.Ordinal) ||
                       k.StartsWith("tape", StringComparison.Ordinal) || k == "filmOn" || k == "filmTitle" ||
                       k == "earthLine" || k.StartsWith("station", StringComparison.Ordinal) ? Screen.None :
                       ItemsOfRider.Contains(k) ? Screen.Main :
                       ItemsOfSettings.Contains(k) || k.StartsWith("set", StringComparison.Ordinal) ? Screen.Settings : Screen.Rider;
            }
            return a;
        }
        /// <summary>
        /// These sets are read only by BuildOwners, which runs on first use after the type is
        /// ready. A static initializer above this line that called it would find them null.
        /// </summary>
        static readonly HashSet<string> ItemsOfMain = new(StringComparer.Ordinal)
            { "menuOn", "riderOn", "tapesOn", "settingsOn",
              "dimOn", "promptCount", "place", "placeSub", "wipeWord",
              "menuHeight", "glowAmount", "glow1", "glow2", "glow3", "glow4" };
        static readonly HashSet<string> ItemsOfRider = new(StringComparer.Ordinal) { "menuFocus", "menuLine" };
        static readonly HashSet<string> ItemsOfSettings = new(StringComparer.Ordinal)
            { "oldHud", "soundOn", "musicOn", "controlsOn", "hudSize", "hudSizeStep", "volume", "volumeWords",
              "controlsDevice", "controlsActions", "controlsKeys" };

        /// <summary>Which screen an entry belongs to, by its publish name. Free of Unity.</summary>
        public static string ScreenOfName(string name)
        {
            // Also built here, so the lookup works before any binder exists. An unknown name gives
            // null.
            owner ??= BuildOwners();
            return index.TryGetValue(name, out int i) ? owner[i].ToString() : null;
        }

        /// <summary>
        /// Tapes and every other route map to None, so their entries are never held.
        /// </summary>
        static Screen ScreenOf(MenuRoute r) => r switch { MenuRoute.Settings => Screen.Settings, MenuRoute.Rider => Screen.Rider, MenuRoute.Main => Screen.Main, _ => Screen.None };

        readonly MenuModel model;
        readonly ControlKeys keys;
        readonly IMenuSink sink;
        readonly IMenuPlacement placement;
        // What the sink gets, resolved once: after this, nothing is found by name.
        readonly HudHandle[] handles;
        readonly string[] sentText;
        readonly float[] sentNumber;
        readonly sbyte[] sentFlag;
        /// <summary>
        /// This is a long so that the -1 meaning "never sent" lies outside every uint colour. A
        /// uint marker would equal one real colour, and that colour would then never be sent the
        /// first time.
        /// </summary>
        readonly long[] sentColor;
        readonly string[] text;
        readonly float[] number;
        readonly bool[] flag;
        readonly uint[] color;
        readonly IKeyBoxReader keyBoxes;

        /// <summary>The box reader's flag, resolved once. Missing unless the sink is one that exposes
        /// a box's width.</summary>
        readonly HudHandle keysFlag;

        /// <summary>How many prompts the prompt line holds.</summary>
        int promptsBuilt;
        // How far each event count has been taken.
        int seenFocus, seenRefused, seenTab, seenCard, seenPut, seenWipe, seenPrompts;
        int seenIn, seenOut, seenPicked, seenKept, seenValue;
        /// <summary>How many times a new set of prompt words has arrived.</summary>
        public int PromptArrivals { get; private set; }

        /// <summary>The canvas size in units. Null or too small falls back to 1600 by 900.</summary>
        public Func<Vector2> Units;
        /// <summary>The clock in seconds. Null counts frames at 60 a second.</summary>
        public Func<float> Clock;
        /// <summary>How long after its route has left a screen's entries are left as they were.</summary>
        public const float LeaveHold = 0.4f;
        MenuRoute lastRoute;
        bool routeSeen;
        readonly float[] leftAt = { float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity };
        int frames;
        /// <summary>
        /// At -1, the first Frame, CurrentPrompts or PromptsUp call runs Build for any model
        /// version other than -1.
        /// </summary>
        int builtVersion = -1;
        int builtKeys = -1;
        bool builtVeil, builtMain;
        ControlFamily builtFamily;
        bool builtPad;
        // Where a Put On starts and where its tag goes.
        float px = 800f, py = 450f, ptx = 760f, pty = 500f;

        public MenuBinder(MenuModel model, ControlKeys keys, IMenuSink sink, IMenuPlacement placement = null)
        {
            this.model = model ?? throw new ArgumentNullException(nameof(model));
            this.keys = keys ?? throw new ArgumentNullException(nameof(keys));
            this.sink = sink ?? throw new ArgumentNullException(nameof(sink));
            this.placement = placement;
            // The owners' table, built once for the class.
            owner ??= BuildOwners();
            // Every entry of the fixed table resolves to its handle now; one that the sink does not publish
            // is Missing here, once, and nowhere else afterwards.
            int n = table.Count;
            handles = new HudHandle[n];
            sentText = new string[n];
            sentNumber = new float[n];
            sentFlag = new sbyte[n];
            sentColor = new long[n];
            text = new string[n];
            number = new float[n];
            flag = new bool[n];
            color = new uint[n];
            for (int i = 0; i < n; i++)
            {
                handles[i] = sink.Resolve(table[i].name, table[i].kind);
                // NaN equals nothing, so the first SendNumber always writes. The -1 does the same
                // for flags and colours, and a null sentText does it for strings.
                sentNumber[i] = float.NaN;
                sentFlag[i] = -1;
                sentColor[i] = -1;
                text[i] = "";
            }
            // The box reader is the same sink the flag is resolved on, so a sink that cannot read either
            // resolves nothing and its boxes keep the widths they were authored with.
            keyBoxes = sink as IKeyBoxReader;
            // Without the flag, KeyBoxReader reports null and KeysPainted stays false.
            keysFlag = KeyBoxes.Supported(keyBoxes, false) ? sink.Resolve("gamePaintsKeys", HudKind.Boolean) : HudHandle.Missing;
            // keyWidths has its own field initializer, which runs before this body, so the array
            // is there to fill. Widths are resolved only where the flag was.
            keyWidths[0] = keysFlag.IsMissing ? HudHandle.Missing : sink.Resolve(KeyBoxes.Box(KeyPlace.TabLeft) + "W", HudKind.Number);
            keyWidths[1] = keysFlag.IsMissing ? HudHandle.Missing : sink.Resolve(KeyBoxes.Box(KeyPlace.TabRight) + "W", HudKind.Number);
            seenFocus = model.FocusMoved.Count;
            seenRefused = model.Refused.Count;
            seenTab = model.TabSwitched.Count;
            seenCard = model.CardChanged.Count;
            seenPut = model.PutOn.Count;
            seenWipe = model.Wiped.Count;
            // This starts one behind, so the latest prompt words already in the model fire once on
            // the first frame. A count of 3 gives 2: the first Frame takes 1, fires promptsChanged
            // and PromptArrivals becomes 1. A count of 0 fires nothing.
            seenPrompts = model.PromptsChanged.Count > 0 ? model.PromptsChanged.Count - 1 : 0;
            // The accepted events start where they stand now: what happened before the menu existed is
            // spent and is not to be given again.
            seenIn = model.LetterIn.Count;
            seenOut = model.LetterOut.Count;
            seenPicked = model.LetterPicked.Count;
            seenKept = model.NameKept.Count;
            seenValue = model.ValueChanged.Count;
        }

        /// <summary>The canvas size, or 1600 by 900 where there is none.</summary>
        public Vector2 UnitsNow
        {
            // An unset Units gives (0,0), which falls back like any side of 1 or less.
            get { var u = Units?.Invoke() ?? default; if (u.x <= 1f || u.y <= 1f) u = new Vector2(1600, 900); return u; }
        }

        float lastNow;
        /// <summary>One tick: what changed is written, and what just happened fires its trigger.</summary>
        public void Frame()
        {
            frames++;
            // Without a clock the hold is counted in frames, so LeaveHold lasts about 24 frames.
            float now = Clock != null ? Clock() : frames / 60f;
            lastNow = now;
            // The screen that just left the route notes when it left; the one arriving stops waiting.
            if (!routeSeen || model.Route != lastRoute)
            {
                // On the first frame nothing is marked as leaving. A screen coming back within its
                // hold is cleared here, so its entries are sent again at once. Routes without a
                // screen stamp slot 0, Screen.None, which the hold never reads.
                if (routeSeen) leftAt[(int)ScreenOf(lastRoute)] = now;
                leftAt[(int)ScreenOf(model.Route)] = float.NegativeInfinity;
                lastRoute = model.Route;
                routeSeen = true;
            }
            // Where a Put On starts and where its tag lands, worked out once, when it happens.
            bool put = model.PutOn.Count != seenPut;
            // The count is compared before the Take further down consumes it, so put is true only
            // in the frame the Put On arrives. With no valid slot, the last position is kept.
            if (put && model.PutSlot >= 0)
            {
                var kind = model.SlotAt(model.PutSlot).Kind;
                var u = UnitsNow;
                var put0 = model.PutId != null ? model.Catalogue.Find(model.PutId) : null;
                // Laid out around where the prompt line is, so the tag does not land under it.
                Build();
                CurrentPrompts(out var nowKeys, out var nowWords);
                var keep = PutPlace.Blocks(u, MenuLayout.PromptsBox(u, nowKeys, nowWords));
                float w = PutPlace.TagWidth(put0?.Name);
                // An out parameter is always assigned by the callee, so a false return still
                // overwrites all four. The fallback then sets them again from the canvas middle.
                if (placement == null || !placement.PutPoint(kind, u, w, keep, out px, out py, out ptx, out pty))
                { px = u.x * 0.5f; py = u.y * 0.5f; var q = PutPlace.Tag(px, py, default(Rect), w, u, keep); ptx = q.x; pty = q.y; }
            }
            if (put || model.Version != builtVersion || builtVeil != GameFlow.IsVeiled || builtMain != GameFlow.MainByGame ||
                keys.Values.Version != builtKeys || keys.Family != builtFamily || model.Pad != builtPad) Build();
            // A continuous number changes without a rebuild, so it is written here.
            number[menuHeight] = Mathf.Round(UnitsNow.y * 1000f) / 1000f;
            number[glowAmount] = InterfaceGlow.Amount;
            color[glow1] = InterfaceGlow.Glow1; color[glow2] = InterfaceGlow.Glow2;
            color[glow3] = InterfaceGlow.Glow3; color[glow4] = InterfaceGlow.Glow4;
            // The box reader's own flag, and the tab boxes' widths while it is up.
            KeysPainted = GamePaintsKeys && !keysFlag.IsMissing;
            if (KeysPainted)
            {
                var f = Device();
                for (int i = 0; i < 2; i++)
                {
                    float width = Online.KeyPlaces.WidthUnits(i == 0 ? KeyPlace.TabLeft : KeyPlace.TabRight, TabKey(f, i == 1), f);
                    // The negated test also catches NaN. One unusable width turns painting off for
                    // the frame, and a bad left width stops before the right one is looked at.
                    if (!(width > 0)) { KeysPainted = false; break; }
                    if (keyWidthSent[i] == width) continue;
                    keyWidthSent[i] = width;
                    sink.SetNumber(keyWidths[i], width);
                }
            }
            // keysFlagSent starts at -1, so the first frame always sends the flag.
            bool flagChanged = !keysFlag.IsMissing && keysFlagSent != (sbyte)(KeysPainted ? 1 : 0);
            if (flagChanged)
            {
                keysFlagSent = (sbyte)(KeysPainted ? 1 : 0);
                sink.SetBoolean(keysFlag, KeysPainted);
            }
            for (int i = 0; i < table.Count; i++)
            {
                // A screen within its leave hold keeps what it last had.
                var scr = owner[i];
                // leftAt holds negative infinity for a screen that has not left, so the difference
                // is infinite and never inside the hold. Skipped entries keep changing in the
                // arrays and go out together once the hold ends: a screen left at 10.0 sends
                // nothing until 10.4. Triggers match no case here and are fired below.
                if (scr != Screen.None && now - leftAt[(int)scr] < LeaveHold) continue;
                switch (table[i].kind)
                {
                    case HudKind.Boolean: SendFlag(i); break;
                    case HudKind.Number: SendNumber(i); break;
                    case HudKind.String: SendText(i); break;
                    case HudKind.Color: SendColor(i); break;
                }
            }
            // These fire after the values are sent, so a cue finds this frame's values already in
            // the sink. However many events piled up since the last frame, each trigger fires
            // once.
            if (model.FocusMoved.Take(ref seenFocus) > 0) Fire(focusMoved);
            if (model.Refused.Take(ref seenRefused) > 0) Fire(refused);
            if (model.TabSwitched.Take(ref seenTab) > 0) Fire(tabSwitched);
            if (model.CardChanged.Take(ref seenCard) > 0) Fire(cardChanged);
            if (model.PutOn.Take(ref seenPut) > 0) Fire(putOn);
            if (model.Wiped.Take(ref seenWipe) > 0) Fire(wiped);
            if (model.PromptsChanged.Take(ref seenPrompts) > 0) { Fire(promptsChanged); PromptArrivals++; }
            if (model.LetterIn.Take(ref seenIn) > 0) Fire(letterIn);
            if (model.LetterOut.Take(ref seenOut) > 0) Fire(letterOut);
            if (model.LetterPicked.Take(ref seenPicked) > 0) Fire(letterPicked);
            if (model.NameKept.Take(ref seenKept) > 0) Fire(nameKept);
            if (model.ValueChanged.Take(ref seenValue) > 0) Fire(valueChanged);
        }

        /// <summary>True if this binder is wired to the named command.</summary>
        public bool Drives(string name) => index.TryGetValue(name, out int i) && !handles[i].IsMissing;

        /// <summary>What was last sent to a command.</summary>
        public string Sent(string name)
        {
            if (!index.TryGetValue(name, out int i)) return null;
            switch (table[i].kind)
            {
                case HudKind.String: return sentText[i];
                // Null means nothing was sent yet. Triggers keep no sent value and also give null.
                case HudKind.Number: return float.IsNaN(sentNumber[i]) ? null : sentNumber[i].ToString("0.###", CultureInfo.InvariantCulture);
                case HudKind.Boolean: return sentFlag[i] < 0 ? null : sentFlag[i] > 0 ? "true" : "false";
                case HudKind.Color: return sentColor[i] < 0 ? null : ((uint)sentColor[i]).ToString("X8", CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>The prompt words as they stand.</summary>
        public void CurrentPrompts(out string[] promptKeys, out string[] promptWords)
        {
            // Rebuilt first if stale, so the words match the model even before the next Frame.
            if (model.Version != builtVersion || builtVeil != GameFlow.IsVeiled || builtMain != GameFlow.MainByGame ||
                keys.Family != builtFamily || model.Pad != builtPad) Build();
            int n = promptsBuilt;
            // There are at most five, since BuildPrompts caps promptsBuilt at the five prompt
            // rows.
            promptKeys = new string[n]; promptWords = new string[n];
            for (int i = 0; i < n; i++) { promptKeys[i] = text[promptKey[i]]; promptWords[i] = text[promptWord[i]]; }
        }

        /// <summary>What the menu line reads for each of its five items. Free of Unity.</summary>
        public string[] MenuLines()
        {
            var lines = new string[5];
            for (int k = 0; k < lines.Length; k++) lines[k] = MenuLine(k, model.Name.Shown);
            return lines;
        }

        void Build()
        {
            builtVersion = model.Version;
            builtVeil = GameFlow.IsVeiled;
            builtMain = GameFlow.MainByGame;
            builtKeys = keys.Values.Version;
            builtFamily = keys.Family;
            builtPad = model.Pad;
            var m = model;
            var route = m.Route;
            var name = m.Name.Shown;
            // While the game has the screen veiled or holds the main screen itself, the flag is down.
            flag[menuOn] = route == MenuRoute.Main && !builtVeil && !builtMain;
            flag[riderOn] = route == MenuRoute.Rider;
            flag[tapesOn] = route == MenuRoute.Tapes;
            flag[settingsOn] = route == MenuRoute.Settings;
            flag[dimOn] = m.Dim;
            flag[inOptions] = m.InOptions;
            flag[confirmOn] = m.Confirmed;
            flag[nameEditOn] = m.Name.Editing;
            flag[pickerOn] = m.Name.Editing && m.Pad;
            flag[setHudSizeOn] = m.RowExists(SettingRow.HudSize);
            flag[setOldHudOn] = m.RowExists(SettingRow.OldHud);
            flag[setSoundOn] = m.RowExists(SettingRow.Sound);
            flag[setVolumeOn] = m.RowExists(SettingRow.Volume);
            flag[setMusicOn] = m.RowExists(SettingRow.Music);
            flag[musicOn] = m.Settings.MusicOn;
            // The controls row is always present.
            flag[setControlsOn] = true;
            flag[oldHud] = m.Settings.OldHud;
            flag[soundOn] = m.Settings.SoundOn;
            flag[controlsOn] = m.ControlsOpen;
            for (int k = 0; k < 4; k++)
            {
                flag[riderRowOn[k]] = k < m.RiderCount;
                flag[riderRiding[k]] = k < m.RiderCount && k == m.RidingIndex;
            }
            for (int k = 0; k < 6; k++)
            {
                bool row = k < m.SlotCount;
                flag[slotOn[k]] = row;
                flag[slotTrying[k]] = row && m.TryingSlot == k;
                flag[slotChanged[k]] = row && m.Changed(k);
            }
            var slot = m.FocusedSlot;
            // The option rows show a window of four, starting at the offset while the options are open.
            int off = m.InOptions ? m.OptOffset : 0;
            // The window is clamped at both ends. Six options at offset 3 give 3 rows, and an
            // offset at or past the count gives none.
            int window = Math.Max(0, Math.Min(4, m.OptionCount(slot) - off));
            for (int k = 0; k < 4; k++) flag[optOn[k]] = k < window;
            number[menuFocus] = m.MenuFocus;
            number[tab] = (int)m.Tab;
            number[riderFocus] = m.RiderFocus;
            number[slotFocus] = m.SlotFocus;
            // The focus is sent relative to the window and never below 0.
            number[optFocus] = Math.Max(0, m.OptFocus - off);
            number[setFocus] = (int)m.SetFocus;
            // The displayed size and its step are the model's snapped size.
            float size = MenuModel.SnapSize(m.Settings.HudSize);
            // Each step is 10 points above 80: a snapped size of 100 gives step 2, and 80 gives 0.
            number[hudSizeStep] = (size - 80f) / 10f;
            number[volume] = m.Settings.Volume;
            number[putX] = px;
            number[putY] = py;
            number[putTagX] = ptx;
            number[putTagY] = pty;
            for (int k = 0; k < 4; k++) number[optState[k]] = k < window ? (int)m.StateOf(m.SlotFocus, off + k) : 0;

            text[place] = "GOLDEN LINE";
            text[placeSub] = m.StreetSign;
            text[menuLine] = MenuLine(m.MenuFocus, name);
            text[riderTab] = name;
            var dev = Device();
            text[tabKeyLeft] = TabKey(dev, false);
            text[tabKeyRight] = TabKey(dev, true);
            // Counts of four or more all read FOUR. Only a count of exactly one is singular, so 0
            // reads "NO RIDERS SO FAR".
            text[riderLine] = name + Join + CountWords[Math.Min(m.RiderCount, 4)] + (m.RiderCount == 1 ? " RIDER SO FAR" : " RIDERS SO FAR");
            // The riding row shows the name as shown by the model; the others keep their catalogue
            // names.
            for (int k = 0; k < 4; k++) text[riderName[k]] = k < m.RiderCount ? (k == m.RidingIndex ? name : m.Catalogue.Riders[k].DefaultName) : "";
            // Rows past SlotCount keep their last text, and their slotOn is down.
            for (int k = 0; k < 6 && k < m.SlotCount; k++)
            {
                text[slotName[k]] = m.SlotAt(k).Word;
                text[slotItem[k]] = m.ShownItem(k)?.Name ?? "";
            }
            // Option rows past the window keep their last text, and optOn hides them.
            for (int k = 0; k < window; k++) text[optName[k]] = slot.Items[off + k].Name;
            bool rider = m.Tab == MenuTab.Rider;
            var d = m.CardItem;
            // A slot with more than four options shows where the focus is among them.
            int all = m.OptionCount(slot);
            // More than four options adds a position. With 7 options and the focus on the third,
            // the head reads the slot's word then "  3 / 7"; outside the options it reads "1 / 7".
            text[panelHead] = rider ? "RIDER" : slot == null ? "" :
                all > 4 ? slot.Word + "  " + ((m.InOptions ? m.OptFocus + 1 : 1).ToString(CultureInfo.InvariantCulture) + " / " + all.ToString(CultureInfo.InvariantCulture)) : slot.Word;
            text[slotNote] = !rider && slot != null ? slot.Note : "";
            // Card colours are written only for an item, so the rider card keeps the last item's
            // colours.
            if (rider || d == null)
            {
                text[cardName] = name; text[cardLine] = RiderTabLine;
                number[cardArt] = 0; flag[cardNotYet] = false;
            }
            else
            {
                text[cardName] = d.Name;
                text[cardLine] = CardLine(d, name);
                // Art numbers above 3 read as 0.
                number[cardArt] = slot.CardArt <= 3 ? slot.CardArt : 0;
                flag[cardNotYet] = !m.Owned(d);
                color[cardColorA] = d.ColorA; color[cardColorB] = d.ColorB; color[cardColorC] = d.ColorC;
            }
            // The board wears what is worn in the Board slot.
            int board = BoardSlot();
            // Worn is read at the Board slot's index. If no worn item is found, the board colours
            // keep their last values.
            var wornItem = board >= 0 ? m.Catalogue.Find(m.Worn[board]) : null;
            if (wornItem != null)
            { color[boardColorA] = wornItem.ColorA; color[boardColorB] = wornItem.ColorB; color[boardColorC] = wornItem.ColorC; }
            var put = m.PutId != null ? m.Catalogue.Find(m.PutId) : null;
            // With no Put On item, the last name stays.
            if (put != null) text[putName] = put.Name;
            text[confirmWords] = "RIDER CONFIRMED — " + name;
            text[nameTyped] = m.Name.Editing ? m.Name.Typed : m.Name.Kept;
            // The count reads against a fixed 12, for example "5 / 12".
            text[nameCount] = (m.Name.Editing ? m.Name.TypedLength : m.Name.Kept.Length).ToString(CultureInfo.InvariantCulture) + " / " + 12.ToString();
            text[pickBefore] = m.Name.PickBefore;
            text[pickLetter] = m.Name.PickLetter;
            text[pickAfter] = m.Name.PickAfter;
            // A snapped size of 100 reads "100 %".
            text[hudSize] = size.ToString("0", CultureInfo.InvariantCulture) + " %";
            text[volumeWords] = m.Settings.Volume.ToString(CultureInfo.InvariantCulture);
            text[wipeWord] = m.WipeWord;
            BuildStation();
            BuildTapes();
            BuildControls();
            BuildPrompts();
        }

        void BuildTapes()
        {
            var m = model;
            int shown = m.TapeCount;
            bool cutting = false;
            for (int k = 0; k < 4; k++)
            {
                var e = m.TapeAt(k);
                bool row = e != null;
                // Waiting counts as cutting, both for the row and for the earth line.
                bool cut = row && (e.State == FilmState.Cutting || e.State == FilmState.Waiting);
                cutting |= cut;
                flag[tapeOn[k]] = row;
                // A row is new when it is unwatched and either ready or still cutting.
                flag[tapeNew[k]] = row && !e.Watched && (e.Ready || cut);
                flag[tapeCutting[k]] = cut;
                number[tapeCut[k]] = cut ? e.Cut : 0;
                // Rows with no entry keep their last title and line, and tapeOn hides them.
                if (row) { text[tapeTitle[k]] = TapeShelf.Title(e); text[tapeLine[k]] = TapeShelf.Line(e); }
            }
            flag[filmOn] = m.FilmOn;
            number[tapeFocus] = m.TapeFocus;
            // The earth line waits while nothing is on tape or anything is still cutting.
            text[earthLine] = shown == 0 || cutting ? EarthWaiting : EarthDone;
            // While a film plays, its own tape is titled; otherwise the focused one is. With
            // neither, the last title stays.
            var playing = m.FilmOn && m.Playing != null ? m.Playing : m.TapeAt(m.TapeFocus);
            if (playing != null) text[filmTitle] = TapeShelf.FilmTitle(playing);
        }

        /// <summary>The station's screen: on, stepped back, the focus (on foot, the case he stands
        /// at), the title and hint of that item, the best run kept, and the lines' words.</summary>
        void BuildStation()
        {
            var m = model;
            flag[stationOn] = m.Route == MenuRoute.Station;
            flag[stationBack] = m.StationBack;
            int at = m.StationWalk ? (m.StationLooking ? m.StationOn : m.StationOffer) : m.StationFocus;
            number[stationFocus] = at;
            text[stationTitle] = m.StationWalk || !m.StationBack ? WalkTitle(m.StationWalk ? at : -1) : StationTitles[m.StationOn];
            text[stationHint] = at >= 0 && at < StationHints.Length ? StationHints[at] : "";
            text[stationLine] = m.StationBest ?? MenuModel.NoStationBest;
            text[stationSub] = StationSubWords;
        }

        /// <summary>The index of the slot of the Board kind, or -1.</summary>
        int BoardSlot()
        {
            for (int i = 0; i < model.Catalogue.Slots.Count; i++)
                if (model.Catalogue.Slots[i].Kind == SlotKind.Board) return i;
            return -1;
        }

        /// <summary>The menu line for the focused item: the Rider word, the rider's name, the first three
        /// slots, the tapes, and as many settings as fit the line's column.</summary>
        string MenuLine(int focus, string name)
        {
            switch (focus)
            {
                case 0: return MenuWordsForLine[0];
                case 1: return MenuWordsForLine[1] + name;
                case 2:
                {
                    var lifts = new System.Text.StringBuilder();
                    // Only the first three slots are named, fewer if there are fewer slots.
                    for (int k = 0, n = Math.Min(3, model.SlotCount); k < n; k++)
                    {
                        if (k > 0) lifts.Append(Join);
                        lifts.Append(model.SlotAt(k).Word);
                    }
                    return lifts.ToString();
                }
                case 3:
                {
                    var shelf = model.Shelf;
                    if (shelf == null || shelf.Entries.Count == 0) return MenuWordsForLine[3];
                    string head;
                    int count = shelf.Entries.Count;
                    head = count.ToString(CultureInfo.InvariantCulture) + " ON TAPE — ";
                    // The room for the best word shrinks as the count grows. One tape gives "1 ON
                    // TAPE — ", 12 characters, leaving 25 - 12 - 2 = 11. Ten tapes leave 10.
                    return head + TapeShelf.Short(TapeShelf.BestWord(shelf.Entries[0]), MaxTapesLine - head.Length - 2);
                }
                // Any focus past 3, or below 0, reads the settings line.
                default:
                {
                    var settingRows = new List<string>();
                    if (model.RowExists(SettingRow.HudSize)) settingRows.Add("HUD");
                    if (model.RowExists(SettingRow.Sound)) settingRows.Add("SOUND");
                    settingRows.Add("CONTROLS");
                    // The longest run of words that still fits the line's column.
                    var line = new System.Text.StringBuilder();
                    foreach (var row in settingRows)
                    {
                        // Join is three characters long. With all three rows, "HUD" is 3, adding
                        // SOUND makes 11, and adding CONTROLS would make 22, past the column of
                        // 14, so the line reads "HUD — SOUND". Without the sound row, "HUD —
                        // CONTROLS" is exactly 14 and fits. The first word is always kept, however
                        // long it is.
                        int at = line.Length + (line.Length > 0 ? Join.Length : 0) + row.Length;
                        if (line.Length > 0 && at > MaxSettingsLine) break;
                        if (line.Length > 0) line.Append(Join);
                        line.Append(row);
                    }
                    return line.ToString();
                }
            }
        }

        /// <summary>What an item's card says: nothing once it is owned, otherwise how it is earned.</summary>
        public string CardLine(ItemDef d, string riderName) => model.Owned(d) ? "" : CareerSource.Words(d.Id) ?? NotYet;

        /// <summary>The controls sheet: the device's word, and per action its label and the key bound to it.</summary>
        void BuildControls()
        {
            text[controlsDevice] = FamilyWord(keys.Family);
            var acts = new System.Text.StringBuilder();
            var ks = new System.Text.StringBuilder();
            for (int i = 0; i < ControlKeys.Sheet.Length; i++)
            {
                // Both columns break at the same places, so each label sits level with its key.
                if (i > 0) { acts.Append(LineBreak); ks.Append(LineBreak); }
                acts.Append(ControlKeys.RowOf(ControlKeys.Sheet[i]).label);
                ks.Append(keys.Name(ControlKeys.Sheet[i]).Value);
            }
            text[controlsActions] = acts.ToString();
            text[controlsKeys] = ks.ToString();
        }

        /// <summary>The device family's word, in the prompts' own case.</summary>
        public static string FamilyWord(ControlFamily f) => f switch
        {
            ControlFamily.PlayStation => "PLAYSTATION",
            ControlFamily.Xbox => "XBOX",
            ControlFamily.Gamepad => "PAD",
            _ => "KEYBOARD",
        };

        /// <summary>What each prompt's own worded slot carries.</summary>
        public enum Key { UpDown, LeftRight, Left, Right, Confirm, Back, Tabs, ConfirmRider, Type, Erase, Enter, Escape, West, North, Walk }

        /// <summary>What a prompt key is called on a device: keyboard words for the keyboard, glyph words where
        /// there is a glyph.</summary>
        public static string KeyWord(Key key, ControlFamily f)
        {
            bool keyboard = f == ControlFamily.Keyboard;
            switch (key)
            {
                case Key.UpDown: return keyboard ? "↑ ↓" : "D-PAD";
                case Key.LeftRight: return keyboard ? "← →" : "D-PAD ← →";
                case Key.Left: return keyboard ? "←" : "D-PAD ←";
                case Key.Right: return keyboard ? "→" : "D-PAD →";
                case Key.Walk: return keyboard ? "W A S D" : "L STICK";
                // Type, Erase, Enter and Escape read the same on every device.
                case Key.Type: return "A–Z";
                case Key.Erase: return "BACKSPACE";
                case Key.Enter: return "ENTER";
                case Key.Escape: return "ESC";
                case Key.Confirm: return keyboard ? "ENTER" : f == ControlFamily.Xbox ? "A" : f == ControlFamily.PlayStation ? "X" : "SOUTH";
                case Key.Back: return keyboard ? "ESC" : f == ControlFamily.Xbox ? "B" : f == ControlFamily.PlayStation ? "CIRCLE" : "EAST";
                case Key.Tabs: return keyboard ? "Q  E" : f == ControlFamily.PlayStation ? "L1  R1" : "LB  RB";
                // ConfirmRider shares the North key's name.
                case Key.ConfirmRider:
                case Key.North: return keyboard ? "F" : f == ControlFamily.Xbox ? "Y" : f == ControlFamily.PlayStation ? "TRIANGLE" : "NORTH";
                case Key.West: return f == ControlFamily.Xbox ? "X" : f == ControlFamily.PlayStation ? "SQUARE" : "WEST";
                default: return "";
            }
        }

        /// <summary>The words each screen and page offers.</summary>
        public static (Key key, string word)[] PromptsOf(MenuPrompts p) => p switch
        {
            MenuPrompts.Main => new[] { (Key.UpDown, "MOVE"), (Key.Confirm, "CHOOSE") },
            MenuPrompts.RiderTab => new[] { (Key.Tabs, "RIDER / GEAR"), (Key.UpDown, "MOVE"), (Key.Confirm, "NAME"), (Key.Back, "BACK") },
            MenuPrompts.GearSlots => new[] { (Key.Tabs, "RIDER / GEAR"), (Key.UpDown, "SLOT"), (Key.Right, "OPEN"), (Key.ConfirmRider, "CONFIRM RIDER"), (Key.Back, "BACK") },
            MenuPrompts.GearOptions => new[] { (Key.UpDown, "TRY ON"), (Key.Confirm, "PUT ON"), (Key.Left, "SLOTS") },
            MenuPrompts.Confirmed => new[] { (Key.Confirm, "DONE") },
            MenuPrompts.NameKeyboard => new[] { (Key.Type, "TYPE"), (Key.Erase, "OUT"), (Key.Enter, "KEEP"), (Key.Escape, "LEAVE IT") },
            MenuPrompts.NamePad => new[] { (Key.LeftRight, "LETTER"), (Key.Confirm, "IN"), (Key.West, "OUT"), (Key.North, "KEEP"), (Key.Back, "LEAVE IT") },
            MenuPrompts.Tapes => new[] { (Key.Back, "BACK") },
            MenuPrompts.TapesOne => new[] { (Key.Confirm, "PLAY"), (Key.Back, "BACK") },
            MenuPrompts.TapesList => new[] { (Key.UpDown, "MOVE"), (Key.Confirm, "PLAY"), (Key.Back, "BACK") },
            MenuPrompts.FilmPlaying => new[] { (Key.Back, "BACK") },
            MenuPrompts.Settings => new[] { (Key.UpDown, "MOVE"), (Key.LeftRight, "CHANGE"), (Key.Back, "BACK") },
            MenuPrompts.SettingsControls => new[] { (Key.UpDown, "MOVE"), (Key.Confirm, "OPEN"), (Key.Back, "BACK") },
            MenuPrompts.ControlsSheet => new[] { (Key.Back, "CLOSE") },
            MenuPrompts.Station => new[] { (Key.UpDown, "MOVE"), (Key.Confirm, "CHOOSE") },
            MenuPrompts.StationBack => new[] { (Key.Back, "BACK") },
            MenuPrompts.StationWalk => new[] { (Key.Walk, "WALK") },
            MenuPrompts.StationWalkLook => new[] { (Key.Walk, "WALK"), (Key.Confirm, "LOOK") },
            MenuPrompts.StationWalkRun => new[] { (Key.Walk, "WALK"), (Key.Confirm, "UP TO A RUN") },
            MenuPrompts.StationWalkShop => new[] { (Key.Walk, "WALK"), (Key.Confirm, "UP TO THE SHOP") },
            _ => NoPrompts
        };

        static readonly (Key key, string word)[] NoPrompts = new (Key key, string word)[0];

        /// <summary>The device a key's name is asked for: a pad family while the pad is in use, the
        /// keyboard otherwise.</summary>
        ControlFamily Device()
        {
            var f = keys.Family;
            // A pad in use under the keyboard family gets the generic pad words. The keyboard in
            // use always reads as keyboard, whatever pad family is known.
            if (model.Pad && f == ControlFamily.Keyboard) f = ControlFamily.Gamepad;
            if (!model.Pad && f != ControlFamily.Keyboard) f = ControlFamily.Keyboard;
            return f;
        }

        /// <summary>What the previous or next tab key is called on a device.</summary>
        public static string TabKey(ControlFamily f, bool right) =>
            f == ControlFamily.Keyboard ? (right ? "E" : "Q") :
            f == ControlFamily.PlayStation ? (right ? "R1" : "L1") : (right ? "RB" : "LB");

        // The tab key boxes' widths; the widths are remembered, so an unchanged one is not sent again.
        readonly HudHandle[] keyWidths = new HudHandle[2];
        readonly float[] keyWidthSent = { float.NaN, float.NaN };
        /// <summary>Whether the key labels and boxes are being painted by the game this frame.</summary>
        public bool KeysPainted { get; private set; }
        sbyte keysFlagSent = -1;

        /// <summary>The sink, where it answers box widths; otherwise null.</summary>
        public IKeyBoxReader KeyBoxReader => keysFlag.IsMissing ? null : keyBoxes;

        /// <summary>The label last sent for a key box, or empty.</summary>
        public string KeyText(KeyPlace p)
        {
            int i = p == KeyPlace.TabLeft ? tabKeyLeft : p == KeyPlace.TabRight ? tabKeyRight : p == KeyPlace.MenuSheet ? controlsKeys : -1;
            return i >= 0 ? sentText[i] ?? "" : "";
        }

        /// <summary>The family a box's text is drawn for; the sheet's is the held device's.</summary>
        public ControlFamily KeyFamily(KeyPlace p) => p == KeyPlace.MenuSheet ? keys.Family : Device();

        /// <summary>The family the prompt line's keys are named for.</summary>
        public ControlFamily PromptFamily => Device();
        /// <summary>True while the prompt line is up, or while a screen is still within its leave hold.</summary>
        public bool KeysShowing
        {
            get
            {
                if (PromptsUp) return true;
                // This starts at 1 because slot 0 is Screen.None's, and it is stamped on every
                // change to or from an unowned route.
                for (int i = 1; i < leftAt.Length; i++)
                    if (lastNow - leftAt[i] < LeaveHold) return true;
                return false;
            }
        }

        /// <summary>True while any menu screen is up.</summary>
        public bool PromptsUp
        {
            get
            {
                if (model.Version != builtVersion || builtVeil != GameFlow.IsVeiled || builtMain != GameFlow.MainByGame ||
                    keys.Family != builtFamily || model.Pad != builtPad) Build();
                // True when any screen flag from the last Build is up. menuOn is down while the
                // game veils or holds the main screen.
                return flag[menuOn] || flag[riderOn] || flag[tapesOn] || flag[settingsOn] || flag[stationOn];
            }
        }

        void BuildPrompts()
        {
            var prompts = PromptsOf(model.Prompts);
            var f = Device();
            // Capped at the five prompt rows; no list in PromptsOf holds more than five.
            promptsBuilt = Math.Min(prompts.Length, 5);
            // While the game paints its own prompts, the count is sent as 0 but the words are
            // still built, so CurrentPrompts keeps returning them.
            number[promptCount] = GamePaintsPrompts ? 0 : promptsBuilt;
            for (int i = 0; i < 5; i++)
            {
                // Rows past the list keep their last words, and the count hides them.
                if (i < prompts.Length)
                {
                    text[promptKey[i]] = KeyWord(prompts[i].key, f);
                    text[promptWord[i]] = prompts[i].word;
                }
            }
        }

        /// <summary>Whether the game puts up its own prompt line; the prompt count sent is then zero.</summary>
        public static bool GamePaintsPrompts;

        /// <summary>Whether the game paints the key boxes itself.</summary>
        public static bool GamePaintsKeys;

        // What the sink gets is everything that changed since the value last sent. Handles are resolved
        // once, so a frame that changes nothing sends nothing.
        void SendText(int i)
        {
            // Null counts as empty. Since sentText starts null, an empty string is still sent
            // once.
            string s = text[i] ?? "";
            string sent = sentText[i];
            if (sent != null && string.Equals(sent, s, StringComparison.Ordinal)) return;
            sentText[i] = s;
            // The sent value is recorded even when the handle is Missing, so Sent still reports
            // what would have gone out.
            if (!handles[i].IsMissing) sink.SetString(handles[i], s);
        }
        void SendNumber(int i)
        {
            float v = number[i];
            if (sentNumber[i] == v) return;
            sentNumber[i] = v;
            if (!handles[i].IsMissing) sink.SetNumber(handles[i], v);
        }
        void SendFlag(int i)
        {
            sbyte v = flag[i] ? (sbyte)1 : (sbyte)0;
            if (sentFlag[i] == v) return;
            sentFlag[i] = v;
            if (!handles[i].IsMissing) sink.SetBoolean(handles[i], flag[i]);
        }
        void SendColor(int i)
        {
            long v = color[i];
            if (sentColor[i] == v) return;
            sentColor[i] = v;
            if (!handles[i].IsMissing) sink.SetColor(handles[i], color[i]);
        }
        /// <summary>
        /// A Missing handle fires nothing.
        /// </summary>
        void Fire(int i) { if (!handles[i].IsMissing) sink.Fire(handles[i]); }
    }
}
