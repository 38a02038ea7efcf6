/*
 * Holds the state of a game menu and moves it one input at a time. Step takes a MenuPresses and
 * hands it to the handler for the current Route: the main list with its side grid of extras, the
 * rider and gear tabs, tapes, settings, the station and the career list. Each handler changes
 * focus or selections, bumps Version (or WearVersion when the drawn outfit changes) so views know
 * to redraw, and raises MenuEvents for sounds and transitions. Keep copies the name, outfit, rider
 * and, once any setting has been changed, the settings into Save and passes it to WriteSave. After
 * each step, Derive works out the prompts, a focus key and a card key, and raises PromptsChanged,
 * FocusMoved or CardChanged when one of them differs from the last value.
 */
using System;
using System.Collections.Generic;
using NorvaLor.Tapes;

namespace NorvaLor.Menu
{
    public sealed class MenuModel
    {

        /// <summary>
        /// Number of fixed main-list entries. MenuFocus values 0..4 are list items, and any
        /// MenuFocus of 5 or more points into the home extras grid, with ExtraFocus = MenuFocus -
        /// 5.
        /// </summary>
        public const int MenuItems = 5;
        /// <summary>
        /// Upper bounds on what is drawn: RiderCount, SlotCount and TapeCount are each the
        /// catalogue or shelf count capped by the matching constant. OptionRows is the size of the
        /// scrolling option window that FollowOptions keeps the focus inside.
        /// </summary>
        public const int RiderRows = 4;
        public const int SlotRows = 6;
        public const int OptionRows = 4;
        public const int PromptRows = 5;
        /// <summary>
        /// HUD size runs from 80 to 150 in steps of 10. SnapSize and ChangeSetting round and clamp
        /// to this grid, so the stored size is always one of 80, 90, …, 150.
        /// </summary>
        public const float HudSizeMin = 80f;
        public const float HudSizeMax = 150f;
        public const float HudSizeStep = 10f;
        /// <summary>
        /// Volume is an integer from 0 to 10. ChangeSetting clamps it there, so pressing past
        /// either end is refused.
        /// </summary>
        public const int VolumeMax = 10;
        public const int TapeRows = 4;
        /// <summary>
        /// Events that views and sounds subscribe to. The fields are readonly, so subscriptions
        /// made at startup stay attached. Every state change that raises one of them bumps Version
        /// before raising, so a handler reading the model sees the new state.
        /// </summary>
        public readonly MenuEvent FocusMoved = new MenuEvent();
        public readonly MenuEvent Refused = new MenuEvent();
        public readonly MenuEvent TabSwitched = new MenuEvent();
        public readonly MenuEvent CardChanged = new MenuEvent();
        public readonly MenuEvent PutOn = new MenuEvent();
        public readonly MenuEvent Wiped = new MenuEvent();
        public readonly MenuEvent PromptsChanged = new MenuEvent();
        public readonly MenuEvent LetterIn = new MenuEvent();
        public readonly MenuEvent LetterOut = new MenuEvent();
        public readonly MenuEvent LetterPicked = new MenuEvent();
        public readonly MenuEvent NameKept = new MenuEvent();
        public readonly MenuEvent ValueChanged = new MenuEvent();
        public readonly MenuEvent RideChosen = new MenuEvent();
        public readonly MenuEvent Saved = new MenuEvent();
        public readonly MenuEvent PlayFilm = new MenuEvent();
        public readonly MenuEvent StopFilm = new MenuEvent();
        public readonly MenuEvent StationRerun = new MenuEvent();
        public readonly MenuEvent StationShop = new MenuEvent();
        public readonly MenuEvent WatchChosen = new MenuEvent();
        public readonly MenuEvent CareerSign = new MenuEvent();

        /// <summary>
        /// Station entries. The same values index StationFocus in the list mode and StationOffer in
        /// the walk mode. Board and Booth open a view, Rerun leaves the menu, and Shop only raises
        /// StationShop.
        /// </summary>
        public const int StationItems = 4;
        public const int StationBoard = 0;
        public const int StationBooth = 1;
        public const int StationRerunItem = 2;
        public const int StationShopItem = 3;
        /// <summary>
        /// Stored in place of null when StationBest is set to null, so readers never get null back
        /// once it has been set.
        /// </summary>
        public const string NoStationBest = "NO RUN OF YOURS KEPT YET";
        string stationBest;
        /// <summary>
        /// The Shelf.Version that ShelfStep last handled. TapesStep also updates it after
        /// MarkWatched, so a version change made by that call is not treated as a new recording.
        /// </summary>
        int shelfVersion;
        /// <summary>
        /// Called at the end of every Keep with the Save object. If it is left null, state is still
        /// copied into Save but nothing is written out.
        /// </summary>
        public Action<MenuSave> WriteSave;
        /// <summary>
        /// The last value of FocusKey and of CardKey. Derive compares new values against these to
        /// decide whether to raise FocusMoved or CardChanged. The constructor seeds cardKey so the
        /// first derive after opening does not count as a card change.
        /// </summary>
        int focusKey;
        object cardKey;
        /// <summary>
        /// Home extras form a two-column grid: extra i sits at row i / 2, column i % 2.
        /// </summary>
        public const int ExtraColumns = 2;
        public readonly MenuEvent ExtraChosen = new MenuEvent();
        /// <summary>
        /// listFocus is the main-list item to return to when leaving the extras grid. extraMemory
        /// is the extra to land on when entering it again. Together they let focus go back and
        /// forth without resetting either side.
        /// </summary>
        int listFocus;
        int extraMemory;
        public GearCatalogue Catalogue { get; }
        public MenuSave Save { get; }
        public IMenuSettings Settings { get; }
        public RiderName Name { get; }
        /// <summary>
        /// Appended to the chosen street name by StreetSign.
        /// </summary>
        public const string StreetCity = " — SAN FRANCISCO, CA";
        /// <summary>
        /// Order the settings cursor moves through. Rows for which RowExists is false are skipped.
        /// WatchGoughIntro is not in this list: it sits beside WatchIntro and is reached only by
        /// sideways presses.
        /// </summary>
        public static readonly SettingRow[] SettingOrder = new[]
        {
            SettingRow.WatchIntro, SettingRow.HudSize, SettingRow.OldHud,
            SettingRow.Sound, SettingRow.Music, SettingRow.Volume, SettingRow.Controls
        };
        /// <summary>
        /// Parallel tables indexed by Choice. ChoicePlace maps a choice to an index into StreetIds,
        /// and ChoiceNight marks the night variant. For example, Choice 2 gives ChoiceKey
        /// "gough-night", Street 0, StreetId "gough" and StreetNight true.
        /// </summary>
        public static readonly string[] StreetIds = { "gough", "filbert" };
        public static readonly string[] StreetNames = { "GOUGH ST.", "TWIN PEAKS" };
        public static readonly string[] ChoiceKeys = { StreetIds[0], StreetIds[1], "gough-night" };
        public static readonly string[] ChoiceNames = { "GOUGH ST.", "TWIN PEAKS", "GOUGH ST. NIGHT" };
        static readonly int[] ChoicePlace = { 0, 1, 0 };
        static readonly bool[] ChoiceNight = { false, false, true };

        /// <summary>The one place the session remembers (streets.md) — same as the board.</summary>
        public int Choice { get; private set; }
        public string ChoiceKey => ChoiceKeys[Choice];
        public int Street => ChoicePlace[Choice];
        public bool StreetNight => ChoiceNight[Choice];
        public string StreetId => StreetIds[Street];
        public string StreetName => ChoiceNames[Choice];
        public string StreetSign => StreetName + StreetCity;
        /// <summary>
        /// Steps to the next choice and wraps after the last one (2 goes to 0), and always persists
        /// it.
        /// </summary>
        public void NextStreet() => SetStreet(ChoiceKeys[Wrap(Choice + 1, ChoiceKeys.Length)], true);

        /// <summary>
        /// Looks up a choice key, ignoring surrounding spaces and letter case. A null or unknown id
        /// falls back to choice 0. Nothing happens when the result is already the current choice,
        /// so an unknown id while on choice 0 is a no-op. Only when keep is true is the key written
        /// to Save and kept.
        /// </summary>
        public void SetStreet(string id, bool keep)
        {
            int index = Array.IndexOf(ChoiceKeys, (id ?? "").Trim().ToLowerInvariant());
            if (index < 0) index = 0;
            if (index == Choice) return;
            Choice = index;
            Version++;
            if (keep)
            {
                Save.street = ChoiceKeys[index];
                Keep();
            }
        }
        /// <summary>
        /// Modulo that never goes negative: Wrap(-1, 5) = 4 and Wrap(6, 5) = 1. A count of zero or
        /// less gives 0, so empty lists do not divide by zero.
        /// </summary>
        public static int Wrap(int i, int n) => n <= 0 ? 0 : ((i % n) + n) % n;
        public int MenuFocus { get; private set; }
        public MenuTab Tab { get; private set; } = MenuTab.Gear;
        public int RiderFocus { get; private set; }
        public int SlotFocus { get; private set; }
        public int OptFocus { get; private set; }
        public bool InOptions { get; private set; }
        public bool Confirmed { get; private set; }
        /// <summary>
        /// Starts at Controls, but the constructor replaces it with FirstSetting().
        /// </summary>
        public SettingRow SetFocus { get; private set; } = SettingRow.Controls;
        public bool ControlsOpen { get; private set; }
        public bool Pad { get; private set; }
        public Loadout Worn { get; private set; }
        public Loadout OpenedWith { get; private set; }
        /// <summary>
        /// -1 means no gear is being tried on. When it is set, TryingId is the piece shown on that
        /// slot instead of the worn one.
        /// </summary>
        public int TryingSlot { get; private set; } = -1;
        public string TryingId { get; private set; }
        public int RiderCount => Math.Min(Catalogue.Riders.Count, RiderRows);
        public int RidingIndex { get; private set; }
        /// <summary>
        /// Version bumps on any change a view may need to redraw. WearVersion bumps only when the
        /// outfit as drawn changes: a put-on, or a trial being set or cleared.
        /// </summary>
        public int Version { get; private set; }
        public int WearVersion { get; private set; }
        public MenuRoute Route { get; private set; }
        public SettingRow Watched { get; private set; }

        /// <summary>
        /// The career list has CareerSpots rows followed by CareerOffers rows, and CareerFocus
        /// wraps over both. Only a focus in the offers part does anything on confirm.
        /// </summary>
        public int CareerFocus { get; private set; }
        public int CareerSpots { get; private set; } = 10;
        public int CareerOffers { get; private set; }

        /// <summary>
        /// Enters the career route. Focus is kept unless it is past the end of the rows, in which
        /// case it goes back to 0. The derive is not quiet, so prompts and focus sounds fire.
        /// </summary>
        public void OpenCareer()
        {
            Route = MenuRoute.Career;
            ClearTrying();
            if (CareerFocus >= CareerSpots + CareerOffers) CareerFocus = 0;
            Version++;
            Derive(false, true);
        }

        /// <summary>
        /// Keeps at least one spot and no negative offers, and pulls focus onto the last row when
        /// the list shrinks. For example, spots 3 and offers 0 with focus 9 gives focus 2. Setting
        /// the same counts again changes nothing and bumps nothing.
        /// </summary>
        public void SetCareerRows(int spots, int offers)
        {
            spots = Math.Max(1, spots);
            offers = Math.Max(0, offers);
            if (spots == CareerSpots && offers == CareerOffers) return;
            CareerSpots = spots;
            CareerOffers = offers;
            if (CareerFocus >= spots + offers) CareerFocus = spots + offers - 1;
            Version++;
        }

        /// <summary>
        /// Persists whatever the caller has already put into Save, and bumps Version so views
        /// redraw.
        /// </summary>
        public void KeepCareer() { Version++; Keep(); }

        // A place seen once. The intro shows the first time a rider walks one, then never again; a goal
        // may always be seen out of a list (gameplay/intros.md). Seeing a place keeps it.
        public bool IntroSeen(string place) => Save.introSeen != null && Array.IndexOf(Save.introSeen, place) >= 0;

        /// <summary>
        /// Adds the place to Save.introSeen by copying into a one-longer array, so a place is
        /// stored at most once. Save is written only when the place is new.
        /// </summary>
        public void SeeIntro(string place)
        {
            if (IntroSeen(place)) return;
            string[] seen = Save.introSeen ?? new string[0];
            string[] next = new string[seen.Length + 1];
            Array.Copy(seen, next, seen.Length);
            next[seen.Length] = place;
            Save.introSeen = next;
            Keep();
        }

        /// <summary>
        /// Up and down wrap over all rows. Back returns to the main list. Confirm on a spot row is
        /// refused; on an offer row it raises CareerSign and leaves the route as it is.
        /// </summary>
        void CareerStep(MenuPresses p)
        {
            if (p.vertical != 0) { CareerFocus = Wrap(CareerFocus + p.vertical, CareerSpots + CareerOffers); Version++; return; }
            if (p.back) { GoMain(); return; }
            if (!p.confirm) return;
            if (CareerFocus >= CareerSpots) { CareerSign.Raise(); return; }
            Refused.Raise();
        }
        /// <summary>
        /// StationFocus is the cursor in list mode. StationBack is true while the board or booth is
        /// being viewed (and for the whole visit in walk mode). StationOn records which of the two
        /// is being viewed.
        /// </summary>
        public int StationFocus { get; private set; }
        public bool StationBack { get; private set; }
        public int StationOn { get; private set; }
        /// <summary>
        /// Outside the station route, or when nothing is being viewed, the main shot is wanted. In
        /// walk mode the view also needs StationLooking. Any StationOn other than Booth gives the
        /// board shot.
        /// </summary>
        public Station.StationShotKind StationViewWanted
        {
            get
            {
                if (Route != MenuRoute.Station || !StationBack) return Station.StationShotKind.Main;
                // Walking it, he is looking only while a case holds him, and that case is the one he means.
                if (StationWalk && !StationLooking) return Station.StationShotKind.Main;
                return StationOn == StationBooth ? Station.StationShotKind.Booth : Station.StationShotKind.Board;
            }
        }
        public string StationBest
        {
            get => stationBest;
            // Version bumps only when the value differs. A null value is stored as NoStationBest.
            set { if (value != stationBest) { stationBest = value ?? NoStationBest; Version++; } }
        }

        public void OpenStation() => OpenStation(false);

        // Walking the station is one place, this is the way into it. Its cases hold it while it stands
        // apart (gameplay/station.md); the board put back between runs keeps it off out of the palm.
        public bool StationWalk { get; private set; }
        public bool StationLooking { get; private set; }

        /// <summary>Which case he stands at as the prompts were last built. MenuRoot moves the hint to
        /// that case.</summary>
        public int StationOffer { get; private set; } = -1;

        /// <summary>
        /// Values outside -1..3 become -1, meaning no case is offered. While a case is being looked
        /// at, the offer is frozen, so walking past others does not change what confirm acts on.
        /// The derive here rebuilds the walk prompts for the new case.
        /// </summary>
        public void SetStationOffer(int k)
        {
            if (k < -1 || k >= StationItems) k = -1;
            if (k == StationOffer || StationLooking) return;
            StationOffer = k;
            Version++;
            Derive(false, false);
        }

        /// <summary>
        /// Resets the station state for a fresh visit, stops any playing film with StopFilm, and
        /// leaves name editing. In walk mode StationBack starts true, so FocusKey stays -1 and
        /// there are no cursor sounds during the walk. Derive is quiet, but because the route is
        /// not Off, PromptsChanged still fires.
        /// </summary>
        public void OpenStation(bool walk)
        {
            Route = MenuRoute.Station;
            StationWalk = walk;
            StationLooking = false;
            StationOffer = -1;
            StationBack = walk;
            ClearTrying();
            Confirmed = false;
            ControlsOpen = false;
            if (FilmOn)
            {
                FilmOn = false;
                Playing = null;
                StopFilm.Raise();
            }
            if (Name.Editing) Name.Leave();
            Version++;
            Derive(true, true);
        }

        /// <summary>
        /// Walk mode: while looking, back stops looking and confirm is refused. Otherwise back is
        /// refused and confirm acts on StationOffer, with no offer refused. List mode: while
        /// viewing, back returns to the list and other presses are refused. In the list, back is
        /// refused, so the station is left only through Rerun or by an outside call such as
        /// OpenMain.
        /// </summary>
        void StationStep(MenuPresses p)
        {
            if (StationWalk)
            {
                // Looking at something, F backs out of it; F at a board is he at it again.
                if (StationLooking)
                {
                    if (p.back) { StationLooking = false; Version++; }
                    else if (p.confirm) Refused.Raise();
                    return;
                }
                if (p.back) { Refused.Raise(); return; }
                if (!p.confirm) return;
                switch (StationOffer)
                {
                    case StationBoard:
                    case StationBooth:
                        StationLooking = true;
                        StationOn = StationOffer;
                        Version++;
                        break;
                    // The route is set to Off and Version bumped before StationRerun is raised, so
                    // handlers see the menu already closed.
                    case StationRerunItem:
                        Route = MenuRoute.Off;
                        Version++;
                        StationRerun.Raise();
                        break;
                    case StationShopItem:
                        StationShop.Raise();
                        break;
                    default:
                        Refused.Raise();
                        break;
                }
                return;
            }
            if (StationBack)
            {
                if (p.back) { StationBack = false; Version++; }
                else if (p.confirm || p.vertical != 0) Refused.Raise();
                return;
            }
            if (p.vertical != 0) { StationFocus = Wrap(StationFocus + p.vertical, StationItems); Version++; return; }
            if (p.back) { Refused.Raise(); return; }
            if (!p.confirm) return;
            switch (StationFocus)
            {
                case StationBoard:
                case StationBooth:
                    StationBack = true;
                    StationOn = StationFocus;
                    Version++;
                    break;
                case StationRerunItem:
                    Route = MenuRoute.Off;
                    Version++;
                    StationRerun.Raise();
                    break;
                case StationShopItem:
                    StationShop.Raise();
                    break;
            }
        }
        /// <summary>
        /// May be null, in which case there are no tapes, TapeAt returns null and ShelfStep does
        /// nothing.
        /// </summary>
        public NorvaLor.Tapes.TapeShelf Shelf { get; set; }
        public int TapeFocus { get; private set; }
        public bool FilmOn { get; private set; }
        public ShelfEntry Playing { get; private set; }
        public int TapeCount => Shelf != null ? Math.Min(Shelf.Entries.Count, TapeRows) : 0;

        /// <summary>
        /// Returns null for any index outside the drawn rows, and callers treat that as nothing to
        /// play.
        /// </summary>
        public ShelfEntry TapeAt(int i) => Shelf != null && i >= 0 && i < TapeCount ? Shelf.Entries[i] : null;

        /// <summary>Re-read the shelf when a recording finishes. A film that is playing is left alone:
        /// nothing is writing the file it is reading (rules.md). If that film's own file has just
        /// gone, the spell is over.</summary>
        public void ShelfStep()
        {
            // Called repeatedly. It does work only when the shelf version has moved since the last
            // check.
            if (Shelf == null || Shelf.Version == shelfVersion) return;
            shelfVersion = Shelf.Version;
            // Pulls focus onto the last remaining tape when the list shrinks. For example, focus 2
            // with the shelf now holding 1 tape gives focus 0. An empty shelf gives 0.
            if (TapeFocus >= TapeCount) TapeFocus = Math.Max(0, TapeCount - 1);
            if (FilmOn)
            {
                // The playing film is matched again by name among ready entries. A match replaces
                // Playing with the fresh entry; no match ends the film.
                ShelfEntry now = Shelf.Entries.Find(e => e.Name == Playing.Name && e.Ready);
                if (now == null) FilmEnded(); else Playing = now;
            }
            Version++;
            Derive(false, false);
        }

        /// <summary>
        /// Does nothing when no film is playing, so repeated calls raise StopFilm only once.
        /// </summary>
        public void FilmEnded()
        {
            if (!FilmOn) return;
            FilmOn = false;
            Playing = null;
            Version++;
            StopFilm.Raise();
            Derive(false, false);
        }

        void TapesStep(MenuPresses p)
        {
            // While a film plays, only back does anything: it stops the film. Every other press is
            // swallowed.
            if (FilmOn) { if (p.back) FilmEnded(); return; }
            if (p.vertical != 0)
            {
                // With zero or one tape there is nothing to move to, so the press is refused.
                if (TapeCount > 1) { TapeFocus = Wrap(TapeFocus + p.vertical, TapeCount); Version++; }
                else Refused.Raise();
                return;
            }
            if (p.confirm)
            {
                ShelfEntry entry = TapeAt(TapeFocus);
                // Only a ready entry can be played. A missing or unfinished entry is refused.
                if (entry == null || !entry.Ready) { Refused.Raise(); return; }
                FilmOn = true;
                Playing = entry;
                Shelf.MarkWatched(entry);
                shelfVersion = Shelf.Version;
                Version++;
                PlayFilm.Raise();
                return;
            }
            if (p.back) GoMain();
        }
        /// <summary>
        /// The slot and id of the last piece put on, set before PutOn is raised so handlers can
        /// read them.
        /// </summary>
        public int PutSlot { get; private set; } = -1;
        public string PutId { get; private set; }
        public string WipeWord { get; private set; } = "";
        /// <summary>
        /// Set from outside. When it is 0, the extras grid cannot be entered, and any focus still
        /// inside it is reset to the first list item.
        /// </summary>
        public int HomeExtras { get; set; }
        public bool OnExtra => Route == MenuRoute.Main && MenuFocus >= MenuItems;
        public int ExtraFocus => MenuFocus - MenuItems;
        public int ChosenExtra { get; private set; } = -1;

        /// <summary>
        /// For example, with 5 extras there are 3 rows and 6 grid cells. Down from extra 3 gives
        /// Wrap(5, 6) = 5, which does not exist, so focus lands on extra 4. With 2 extras or fewer
        /// there is one row and vertical moves are refused. Left from column 0, or back, returns to
        /// the remembered list item and stores this extra.
        /// </summary>
        void ExtrasStep(MenuPresses p)
        {
            int i = ExtraFocus;
            int n = HomeExtras;
            int column = i % ExtraColumns;
            if (p.vertical != 0)
            {
                int lastRow = (n + ExtraColumns - 1) / ExtraColumns;
                if (lastRow < 2) { Refused.Raise(); return; }
                int j = Wrap(i + p.vertical * ExtraColumns, lastRow * ExtraColumns);
                if (j >= n) j = n - 1;
                MenuFocus = MenuItems + j;
                Version++;
            }
            else if (p.horizontal < 0 || p.back)
            {
                if (p.horizontal < 0 && column > 0) { MenuFocus--; Version++; }
                else { extraMemory = i; MenuFocus = listFocus; Version++; }
            }
            else if (p.horizontal > 0)
            {
                // Moves right only within the row and only onto an extra that exists. For example,
                // with 3 extras, extra 2 in column 0 cannot move right.
                if (column + 1 < ExtraColumns && i + 1 < n) { MenuFocus++; Version++; }
                else Refused.Raise();
            }
            else if (p.confirm)
            {
                ChosenExtra = i;
                Version++;
                ExtraChosen.Raise();
            }
        }

        /// <summary>
        /// Selects a main item directly, as a pointer would, and runs it through Step as a confirm.
        /// Passing the current Pad value stops Step from switching input mode.
        /// </summary>
        public void ChooseMain(int item)
        {
            if (Route != MenuRoute.Main || item < 0 || item >= MenuItems) return;
            MenuFocus = item;
            Step(new MenuPresses { confirm = true, pad = Pad });
        }
        void MainStep(MenuPresses p)
        {
            if (MenuFocus >= MenuItems)
            {
                // Focus left inside the extras after HomeExtras dropped to 0 is reset to item 0,
                // and the press is then handled as a list press.
                if (HomeExtras > 0) { ExtrasStep(p); return; }
                MenuFocus = 0;
            }
            if (p.horizontal > 0 && HomeExtras > 0)
            {
                listFocus = MenuFocus;
                // Enters the grid at the remembered extra, clamped to the last one in case the
                // extras have shrunk since.
                MenuFocus = MenuItems + Math.Min(extraMemory, HomeExtras - 1);
                Version++;
                return;
            }
            if (p.vertical != 0) { MenuFocus = Wrap(MenuFocus + p.vertical, MenuItems); Version++; return; }
            if (!p.confirm) return;
            switch (MenuFocus)
            {
                case 0:
                    // Riding is refused while the account gate delegate is set and returns true.
                    // Otherwise the menu closes and RideChosen is raised.
                    if (NorvaLor.Services.AccountGate.Holds != null && NorvaLor.Services.AccountGate.Holds()) { Refused.Raise(); break; }
                    Route = MenuRoute.Off; Version++; RideChosen.Raise();
                    break;
                case 1: OpenRider(MenuTab.Rider); break;
                case 2: OpenRider(MenuTab.Gear); break;
                case 3: Route = MenuRoute.Tapes; Version++; break;
                default:
                    Route = MenuRoute.Settings;
                    ControlsOpen = false;
                    // Settings opens on the row last used, unless that row no longer exists or is
                    // a watch row, in which case it opens on the first shown row.
                    if (!RowExists(SetFocus) || IsWatch(SetFocus)) SetFocus = FirstSetting();
                    Version++;
                    break;
            }
        }

        public static bool IsWatch(SettingRow r) => r == SettingRow.WatchIntro || r == SettingRow.WatchGoughIntro;

        /// <summary>
        /// Whether the two watch rows exist at all. MusicRowInFile additionally hides the music row
        /// even when sound is available.
        /// </summary>
        public bool IntroRows { get; set; }
        public bool MusicRowInFile { get; set; } = true;

        /// <summary>
        /// Rows exist only when the settings backend supports them. Controls and any row not listed
        /// here always exist.
        /// </summary>
        public bool RowExists(SettingRow r)
        {
            switch (r)
            {
                case SettingRow.HudSize:
                case SettingRow.OldHud: return Settings.HasHud;
                case SettingRow.Sound:
                case SettingRow.Volume: return Settings.HasSound;
                case SettingRow.Music: return Settings.HasSound && MusicRowInFile;
                case SettingRow.WatchIntro:
                case SettingRow.WatchGoughIntro: return IntroRows;
                default: return true;
            }
        }

        /// <summary>
        /// Counts existing rows other than the watch rows. For example, with no HUD and no sound
        /// this is 1, for Controls.
        /// </summary>
        public int SettingRowsShown
        {
            get
            {
                int n = 0;
                foreach (SettingRow r in SettingOrder) if (RowExists(r) && !IsWatch(r)) n++;
                return n;
            }
        }

        /// <summary>
        /// Controls always exists, so the loop finds it when no earlier row does. The final return
        /// covers the case where no row qualifies.
        /// </summary>
        SettingRow FirstSetting()
        {
            foreach (SettingRow r in SettingOrder) if (RowExists(r) && !IsWatch(r)) return r;
            return SettingRow.Controls;
        }

        // ------------------------------------------------------------------ lifecycle

        public void OpenMain()
        {
            // Returns to the top of the main list and clears everything route-specific, stopping a
            // playing film and leaving name editing. The derive is quiet, so no cursor sound
            // plays, but prompts still announce because the route is Main.
            Route = MenuRoute.Main;
            MenuFocus = 0;
            StationBack = false;
            StationWalk = false;
            StationLooking = false;
            StationOffer = -1;
            ClearTrying();
            Confirmed = false;
            ControlsOpen = false;
            if (FilmOn) { FilmOn = false; Playing = null; StopFilm.Raise(); }
            if (Name.Editing) Name.Leave();
            Derive(true, true);
        }

        public void Close()
        {
            // Closing sets Route to Off. The quiet derive then switches the prompts to None
            // without raising PromptsChanged, because quiet is suppressed only when the route is
            // Off.
            Route = MenuRoute.Off;
        
            ClearTrying();
            Derive(true, true);
        
        }

        // ------------------------------------------------------------------ input

        public void Step(MenuPresses p)
        {
            // Records the route before handling the press. A change between pad and keyboard bumps
            // Version, because the name prompts differ by device. When the route is Off, no
            // handler runs, but Pad is still tracked. The final derive tells Derive whether the
            // route changed, so entering the rider screen does not also raise CardChanged.
            MenuRoute was = Route;
            if (p.pad != Pad) { Pad = p.pad; Version++; }
            switch (Route)
            {
                case MenuRoute.Main: MainStep(p); break;
                case MenuRoute.Rider: RiderStep(p); break;
                case MenuRoute.Tapes: TapesStep(p); break;
                case MenuRoute.Settings: SettingsStep(p); break;
                case MenuRoute.Station: StationStep(p); break;
                case MenuRoute.Career: CareerStep(p); break;
            }
            Derive(false, Route != was);
        
        }

        void OpenRider(MenuTab tab)
        {
            Route = MenuRoute.Rider;
            Tab = tab;
            InOptions = false;
            Confirmed = false;
            ClearTrying();
            // Takes a snapshot of the outfit on entry, so Changed compares against what was worn
            // when this visit began.
            OpenedWith = Worn.Copy();
            // Focus is kept from the last visit unless the catalogue now has fewer slots.
            if (SlotFocus >= SlotCount) SlotFocus = 0;
            Wipe(tab == MenuTab.Rider ? "RIDER" : "GEAR");
        }

        void GoMain()
        {
            bool wasRider = Route == MenuRoute.Rider;
            if (Name.Editing) Name.Leave();
        
            ClearTrying();
            InOptions = false;
            Confirmed = false;
            ControlsOpen = false;
            Route = MenuRoute.Main;
            // Leaving the rider screen plays the "MENU" transition. Other routes just redraw.
            if (wasRider) Wipe("MENU"); else Version++;
        
        }
        void Wipe(string word)
        {
            // With transitions turned off, only a redraw is asked for, and Wiped is not raised.
            if (!TapePictures) Version++;
            else Tape(word);
        
        }
        public bool TapePictures { get; set; } = true;
        /// <summary>Play a named transition on the monitor, between the cameras that bracket it.</summary>
        public void Tape(string word)
        {
            // WipeWord is set before Wiped is raised, so listeners read the new word.
            WipeWord = word;
            Version++;
            Wiped.Raise();
        }

        /// <summary>
        /// Checked in priority order: name editing takes every press, then the confirmed screen,
        /// where confirm or back goes to main. Next comes tab switching, where tabLeft wins if both
        /// are set, and only then the current tab.
        /// </summary>
        void RiderStep(MenuPresses p)
        {
            if (Name.Editing) { NameStep(p); return; }
            if (Confirmed)
            {
                if (p.confirm || p.back) GoMain();
                return;
            }
            if (p.tabLeft || p.tabRight)
            {
                MenuTab to = p.tabLeft ? MenuTab.Rider : MenuTab.Gear;
                // Pressing toward the tab already shown is refused rather than switching.
                if (to == Tab) { Refused.Raise(); return; }
                Tab = to;
                InOptions = false;
                ClearTrying();
                Version++;
                TabSwitched.Raise();
                return;
            }
            if (Tab == MenuTab.Rider) { RiderTabStep(p); return; }
            if (!InOptions) SlotsStep(p); else OptionsStep(p);
        }

        void RiderTabStep(MenuPresses p)
        {
            if (p.vertical != 0)
            {
                if (RiderCount > 1) { RiderFocus = Wrap(RiderFocus + p.vertical, RiderCount); Version++; }
                else Refused.Raise();          // the favorite built-in riders come later
                return;
            }
            if (p.confirm)
            {
                // Only the rider being ridden can be renamed. Confirm starts name editing, which
                // then takes the presses through NameStep.
                if (RiderFocus == RidingIndex) { Name.Begin(); Version++; }
                else Refused.Raise();          // no more than one rider exists yet
                return;
            }
            if (p.back || p.horizontal < 0) GoMain();
        }

        void SlotsStep(MenuPresses p)
        {
            // Confirming the rider from the slot list ends browsing and drops any trial.
            if (p.confirmRider) { Confirmed = true; ClearTrying(); Version++; return; }
            if (p.vertical != 0)
            {
                if (SlotCount > 1) { SlotFocus = Wrap(SlotFocus + p.vertical, SlotCount); Version++; }
                else Refused.Raise();
                return;
            }
            if (p.horizontal > 0 || p.confirm)
            {
                SlotDef s = FocusedSlot;
                InOptions = true;
                // Opens the options with focus on the piece worn in this slot, clamped into the
                // option range, so a result outside it lands on an end.
                OptFocus = Math.Max(0, Math.Min(s.IndexOf(Worn[SlotFocus]), OptionCount(s) - 1));
                OptOffset = 0; FollowOptions();
                ClearTrying();
                Version++;
                return;
            }
            if (p.back || p.horizontal < 0) GoMain();
        }

        void OptionsStep(MenuPresses p)
        {
            SlotDef s = FocusedSlot;
            // Confirming the rider leaves the options and shows the confirmed screen in one step.
            if (p.confirmRider) { InOptions = false; Confirmed = true; ClearTrying(); Version++; return; }
            if (p.vertical != 0)
            {
                if (OptionCount(s) < 2) { Refused.Raise(); return; }
                int f = Wrap(OptFocus + p.vertical, OptionCount(s)); OptFocus = f; FollowOptions();
                ItemDef d = s.Items[f];
                // Moving onto an owned piece that is not worn shows it as a trial. Moving onto the
                // worn piece or a locked one drops the trial.
                if (d.Id == Worn[SlotFocus] || !Owned(d)) ClearTrying();
                else SetTrying(SlotFocus, d.Id);
                Version++;
                return;
            }
            if (p.confirm)
            {
                ItemDef d = s.Items[OptFocus];
                // Wearing is refused for a locked piece or the one already on.
                if (!Owned(d) || d.Id == Worn[SlotFocus]) { Refused.Raise(); return; }
                Worn[SlotFocus] = d.Id;
                ClearTrying();
                WearVersion++;
                PutSlot = SlotFocus;
                PutId = d.Id;
                Version++;
                // Save is written, raising Saved, before PutOn is raised, so PutOn handlers see
                // the outfit already kept.
                Keep();
                PutOn.Raise();
                return;
            }
            if (p.back || p.horizontal < 0)
            {
                InOptions = false;
                ClearTrying();
                Version++;
            }
        }

        void NameStep(MenuPresses p)
        {
            // Back leaves editing without keeping the name, on either device.
            if (p.back) { Name.Leave(); Version++; return; }
            // On a pad, sideways picks a letter, confirm puts the picked letter in, padOut removes
            // one and confirmRider keeps the name.
            if (p.pad)
            {
                if (p.horizontal != 0) { Name.Pick(p.horizontal); Version++; LetterPicked.Raise(); return; }
                if (p.confirm) { Letter(Name.PutPicked(), true); return; }
                if (p.padOut) { Letter(Name.Out(), false); return; }
                if (p.confirmRider) KeepName();
                return;
            }
            // On a keyboard, each typed character is tried in turn, and control characters below
            // space are dropped. Each one gives its own LetterIn or Refused. Erase and enter in
            // the same press are handled after the typed text.
            if (!string.IsNullOrEmpty(p.typed))
                for (int i = 0; i < p.typed.Length; i++)
                {
                    char c = p.typed[i];
                    if (c >= ' ') Letter(Name.Put(c), true);
                }
            if (p.erase) Letter(Name.Out(), false);
            if (p.enter) KeepName();
        }

        /// <summary>One letter moved. Only here, and only once each way.</summary>
        void Letter(bool changed, bool inward)
        {
            // A letter that the name did not take, such as one past its length, is refused instead
            // of sounding as typed.
            if (!changed) { Refused.Raise(); return; }
            Version++;
            (inward ? LetterIn : LetterOut).Raise();
        }

        /// <summary>Kept only if it reads: a name that is nothing but spaces would be kept and given
        /// back as a blank, so the entry is not left for one.</summary>
        void KeepName()
        {
            // When the name will not keep, editing stays open and the press is refused.
            if (!Name.Keep()) { Refused.Raise(); return; }
            Version++;
            Keep();
            NameKept.Raise();
        }

        void SettingsStep(MenuPresses p)
        {
            // The controls sheet closes on back or confirm and ignores everything else.
            if (ControlsOpen)
            {
                if (p.back || p.confirm) { ControlsOpen = false; Version++; }
                return;
            }
            if (p.vertical != 0)
            {
                // The hint holding the top row shows as his sign's; he lands back up on that same row.
                int at = Array.IndexOf(SettingOrder, SetFocus == SettingRow.WatchGoughIntro ? SettingRow.WatchIntro : SetFocus);
                int j = at;
                do { j = Wrap(j + p.vertical, SettingOrder.Length); }
                while (j != at && !RowExists(SettingOrder[j]));
                if (j == at) { Refused.Raise(); return; }
                SetFocus = SettingOrder[j];
                Version++;
                return;
            }
            if (p.back) { GoMain(); return; }
            // The hint's sign hangs side by side: sideways ticks one sign to the other, confirm picks
            // which he means (gameplay/tutorial/content.md).
            if (p.horizontal != 0 && IsWatch(SetFocus))
            {
                // Right selects WatchGoughIntro and left selects WatchIntro. Pressing toward the
                // one already selected is refused.
                SettingRow to = p.horizontal > 0 ? SettingRow.WatchGoughIntro : SettingRow.WatchIntro;
                if (to == SetFocus) { Refused.Raise(); return; }
                SetFocus = to;
                Version++;
                return;
            }
            if (p.horizontal != 0)
            {
                ChangeSetting(p.horizontal, false);
                return;
            }
            // Confirm on a watch row closes the menu and raises WatchChosen, with Watched telling
            // listeners which of the two was meant.
            if (p.confirm && IsWatch(SetFocus))
            {
                Watched = SetFocus;
                ControlsOpen = false;
                Route = MenuRoute.Off;
                Version++;
                WatchChosen.Raise();
                return;
            }
            if (p.confirm)
            {
                // Confirm opens the controls sheet or flips a boolean row. HUD size and volume
                // change only sideways, so confirm on them is refused.
                if (SetFocus == SettingRow.Controls) { ControlsOpen = true; Version++; }
                else if (SetFocus == SettingRow.OldHud || SetFocus == SettingRow.Sound || SetFocus == SettingRow.Music)
                    ChangeSetting(0, true);
                else
                    Refused.Raise();
            }
        }

        /// <summary>
        /// Applies one change to the focused row. For HUD size, the current value is snapped first
        /// and then stepped: for example, 123 snaps to 120, and +1 gives 130. At 150, +1 clamps to
        /// 150, which is no change and is refused. A boolean flips on toggle; otherwise right sets
        /// it on and left sets it off. Volume clamps to 0..10.
        /// </summary>
        void ChangeSetting(int dir, bool toggle)
        {
            IMenuSettings s = Settings;
            bool changed = false;
            switch (SetFocus)
            {
                case SettingRow.HudSize:
                    float size = Clamp(SnapSize(s.HudSize) + HudSizeStep * dir, HudSizeMin, HudSizeMax);
                    if (size != s.HudSize) { s.HudSize = size; changed = true; }
                    break;
                case SettingRow.OldHud:
                    bool old = toggle ? !s.OldHud : dir > 0;
                    if (old != s.OldHud) { s.OldHud = old; changed = true; }
                    break;
                case SettingRow.Sound:
                    bool sound = toggle ? !s.SoundOn : dir > 0;
                    if (sound != s.SoundOn) { s.SoundOn = sound; changed = true; }
                    break;
                case SettingRow.Music:
                    bool music = toggle ? !s.MusicOn : dir > 0;
                    if (music != s.MusicOn) { s.MusicOn = music; changed = true; }
                    break;
                case SettingRow.Volume:
                    int volume = Math.Max(0, Math.Min(VolumeMax, s.Volume + dir));
                    if (volume != s.Volume) { s.Volume = volume; changed = true; }
                    break;
            }
            if (!changed) { Refused.Raise(); return; }
            Version++;
            // From the first real change on, Keep also copies the settings into Save.
            Save.settingsSaved = true;
            Keep();
            ValueChanged.Raise();
        }

        /// <summary>
        /// Rounds to the nearest step and clamps. Math.Round rounds halves to even here, so 87
        /// gives 90 and 85 gives 80.
        /// </summary>
        public static float SnapSize(float size)
            => Clamp((float)Math.Round(size / HudSizeStep) * HudSizeStep, HudSizeMin, HudSizeMax);
        static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        void Keep()
        {
            // Copies the current name, outfit and ridden rider's id into Save. With no riders in
            // the catalogue, the saved rider is left as it was. Settings are copied only after
            // settingsSaved is set, so a save made before any setting change does not record
            // backend defaults. Saved is raised before the save is handed to WriteSave.
            Save.riderName = Name.Kept;
            Save.worn = Worn.ToArray();
            Save.rider = Catalogue.Riders.Count > 0 ? Catalogue.Riders[RidingIndex].Id : Save.rider;
            if (Save.settingsSaved)
            {
                Save.hudSize = Settings.HudSize;
                Save.oldHud = Settings.OldHud;
                Save.soundOn = Settings.SoundOn;
                Save.musicOn = Settings.MusicOn;
                Save.volume = Settings.Volume;
            }
            Saved.Raise();
            WriteSave?.Invoke(Save);
        }
        /// <summary>
        /// Marks each item that was not yet earned. Save is written only when at least one item is
        /// new, so repeat awards write nothing.
        /// </summary>
        public void Earn(IEnumerable<ItemDef> items)
        {
            bool earned = false;
            foreach (ItemDef d in items)
                if (!Save.HasEarned(d.Id)) { Save.Earn(d.Id); earned = true; }
            if (!earned) return;
            Version++;
            Keep();
        }
        /// <summary>
        /// Setting the same trial again does nothing. A real change bumps WearVersion so the drawn
        /// outfit updates.
        /// </summary>
        void SetTrying(int slot, string id)
        {
            if (TryingSlot == slot && TryingId == id) return;
            TryingSlot = slot;
            TryingId = id;
            WearVersion++;
        }
        /// <summary>
        /// Does nothing when there is no trial, so callers can clear freely without redrawing the
        /// outfit.
        /// </summary>
        void ClearTrying()
        {
            if (TryingSlot < 0) return;
            TryingSlot = -1;
            TryingId = null;
            WearVersion++;
        }
        /// <summary>
        /// quiet silences FocusMoved and CardChanged, and silences PromptsChanged only when the
        /// route is Off. routeChanged silences CardChanged, so entering the rider screen sounds
        /// once rather than also as a card change. FocusMoved skips keys below 0, so moving into a
        /// state with no cursor makes no cursor sound.
        /// </summary>
        void Derive(bool quiet, bool routeChanged)
        {
            MenuPrompts derived = PromptsFor();
            // The prompts are stored and Version is bumped even when the event is silenced, so the
            // drawn prompts are never stale.
            if (derived != Prompts) { Prompts = derived; Version++; if (!quiet || Route != MenuRoute.Off) PromptsChanged.Raise(); }
            int key = FocusKey();
            if (key != focusKey) { bool first = focusKey == int.MinValue; focusKey = key; if (!quiet && !first && key >= 0) FocusMoved.Raise(); }
            object card = CardKey();
            if (!Equals(card, cardKey)) { cardKey = card; if (!quiet && !routeChanged && Route == MenuRoute.Rider) CardChanged.Raise(); }
        }

        /// <summary>
        /// Chooses the prompt set from the route and its sub-state. Routes not listed here, Career
        /// and Off, get None.
        /// </summary>
        public MenuPrompts PromptsFor()
        {
            switch (Route)
            {
                case MenuRoute.Main: return MenuPrompts.Main;
                case MenuRoute.Rider:
                    if (Name.Editing) return Pad ? MenuPrompts.NamePad : MenuPrompts.NameKeyboard;
                    if (Confirmed) return MenuPrompts.Confirmed;
                    if (Tab == MenuTab.Rider) return MenuPrompts.RiderTab;
                    return InOptions ? MenuPrompts.GearOptions : MenuPrompts.GearSlots;
                case MenuRoute.Tapes:
                    if (FilmOn) return MenuPrompts.FilmPlaying;
                    return TapeCount == 0 ? MenuPrompts.Tapes : TapeCount == 1 ? MenuPrompts.TapesOne : MenuPrompts.TapesList;
                case MenuRoute.Settings:
                    if (ControlsOpen) return MenuPrompts.ControlsSheet;
                    return SetFocus == SettingRow.Controls || IsWatch(SetFocus) ? MenuPrompts.SettingsControls : MenuPrompts.Settings;
                case MenuRoute.Station:
                    if (StationWalk)
                    {
                        if (!StationLooking)
                        {
                            if (StationOffer == StationBoard || StationOffer == StationBooth) return MenuPrompts.StationWalkLook;
                            if (StationOffer == StationRerunItem) return MenuPrompts.StationWalkRun;
                            if (StationOffer == StationShopItem) return MenuPrompts.StationWalkShop;
                            return MenuPrompts.StationWalk;
                        }
                        return MenuPrompts.StationBack;
                    }
                    return StationBack ? MenuPrompts.StationBack : MenuPrompts.Station;
                default: return MenuPrompts.None;
            }
        }

        /// <summary>What has the cursor right now, for the sound that says it moved. -1 when the menu is
        /// asleep, which is not this menu's doing (pause-menu.md).</summary>
        int FocusKey()
        {
            // Packs the route and cursor into one number, a different hundred for each route. For
            // example, gear slot 2 gives 302, and main item 4 gives 104. States where nothing has
            // a cursor give -1.
            switch (Route)
            {
                case MenuRoute.Main: return 100 + MenuFocus;
                case MenuRoute.Rider:
                    if (Confirmed || Name.Editing) return -1;   // taken here, not where it was
                    if (Tab == MenuTab.Rider) return 200 + RiderFocus;
                    return InOptions ? 400 + SlotFocus * 100 + OptFocus : 300 + SlotFocus;
                case MenuRoute.Settings: return ControlsOpen ? -1 : 500 + (int)SetFocus;
                case MenuRoute.Tapes: return FilmOn || TapeCount == 0 ? -1 : 600 + TapeFocus;
                case MenuRoute.Station: return StationBack ? -1 : 700 + StationFocus;
                case MenuRoute.Career: return 800 + CareerFocus;
                default: return -1;
            }
        }

        /// <summary>What the card above the menu is of today: which of the two
        /// cameras sits against it. The wearing rider does not move the card; only wearing a gear piece
        /// we do, and there a different piece of him. The body only changes over a whole session.</summary>
        object CardKey()
        {
            // Only the rider screen has a card. On the rider tab the key includes the shown name,
            // so renaming changes the card. In the options it is the focused piece; in the slot
            // list it is the piece drawn on the slot, which is the trial when one is set.
            if (Route != MenuRoute.Rider) return null;
            if (Tab == MenuTab.Rider) return "rider:" + Name.Shown;
            SlotDef s = FocusedSlot;
            if (s == null) return null;
            return InOptions ? (object)s.Items[OptFocus].Id : Shown(SlotFocus);
        }
        /// <summary>
        /// Returns null outside the catalogue's slots, so FocusedSlot can be null when the
        /// catalogue has no slots.
        /// </summary>
        public SlotDef SlotAt(int i) => i < 0 || i >= Catalogue.Slots.Count ? null : Catalogue.Slots[i];
        public int SlotCount => Math.Min(Catalogue.Slots.Count, SlotRows);
        public SlotDef FocusedSlot => SlotAt(SlotFocus);
        public int OptionCount(SlotDef s) => s?.Items.Count ?? 0;
        /// <summary>
        /// Index of the first option drawn in the four-row window.
        /// </summary>
        public int OptOffset { get; private set; }
        /// <summary>
        /// Rows actually drawn. For example, 5 options with offset 2 give 3 rows, and a null slot
        /// gives 0.
        /// </summary>
        public int OptionRowsShown(SlotDef s) => Math.Max(0, Math.Min(OptionRows, OptionCount(s) - OptOffset));

        /// <summary>Keep the highlighted option among the four that are drawn, the same as
        /// the slot list over in PromptView. Called wherever OptFocus moves or a new slot is opened.</summary>
        void FollowOptions()
        {
            // Scrolls only as far as needed to keep the focus visible, then clamps so the window
            // never runs past the end. For example, with 6 options and focus 5, the offset becomes
            // 2. Wrapping back to focus 0 sets it to 0.
            int n = OptionCount(FocusedSlot);
            if (OptFocus < OptOffset) OptOffset = OptFocus;
            else if (OptFocus >= OptOffset + OptionRows) OptOffset = OptFocus - OptionRows + 1;
            OptOffset = Math.Max(0, Math.Min(OptOffset, Math.Max(0, n - OptionRows)));
        }

        /// <summary>Yours plus the one trial — what the menu draws.</summary>
        public string Shown(int slot) => slot == TryingSlot && TryingId != null ? TryingId : Worn[slot];
        /// <summary>
        /// Looks the drawn id (trial or worn) up in the catalogue.
        /// </summary>
        public ItemDef ShownItem(int slot) => Catalogue.Find(Shown(slot));
        /// <summary>What the rider is wearing right now — the worn set with that one trial on him. The
        /// viewer keeps this copy and puts it on, so a trial reaches the body and nothing else does.</summary>
        public Loadout Wearing => TryingSlot < 0 || TryingId == null ? Worn : Worn.With(TryingSlot, TryingId);
        /// <summary>
        /// Checked in order, so a locked piece shows as NotYet even if it is worn. The worn piece
        /// outranks a trial of the same id, and anything else owned is just Owned.
        /// </summary>
        public OptionState StateOf(int slot, int opt)
        {
            ItemDef d = SlotAt(slot).Items[opt];
            if (!Owned(d)) return OptionState.NotYet;
            if (d.Id == Worn[slot]) return OptionState.Worn;
            return slot == TryingSlot && d.Id == TryingId ? OptionState.Trying : OptionState.Owned;
        }
        /// <summary>
        /// Null outside the gear tab. Otherwise it is the focused option in the options list, or
        /// the piece drawn on the focused slot.
        /// </summary>
        public ItemDef CardItem => Route != MenuRoute.Rider || Tab == MenuTab.Rider || FocusedSlot == null ? null
            : InOptions ? FocusedSlot.Items[OptFocus] : ShownItem(SlotFocus);
        public MenuPrompts Prompts { get; private set; }

        /// <summary>
        /// Only the catalogue is required. A missing save or settings object is replaced by an
        /// empty one, with the settings backend reporting no HUD and no sound. Save is assigned
        /// before the outfit is loaded because Owned, passed to FromSaved, reads Save. The saved
        /// street must match a key exactly; an unknown one gives choice 0.
        /// </summary>
        public MenuModel(GearCatalogue catalogue, MenuSave save, IMenuSettings settings)
        {
            Catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
            Save = save ?? new MenuSave();
            Settings = settings ?? new MenuSettingsValues { HasHud = false, HasSound = false };
            Name = new RiderName(catalogue.Riders.Count > 0 ? catalogue.Riders[0].DefaultName : "RIDER 01");
            Name.Load(Save.riderName);
            Worn = Loadout.FromSaved(catalogue, Save.worn, Owned);
            OpenedWith = Worn.Copy();
            Choice = Math.Max(0, Array.IndexOf(ChoiceKeys, Save.street ?? ""));
            SetFocus = FirstSetting();
            cardKey = CardKey();
        }
        /// <summary>
        /// Starter pieces are always owned. Every other piece needs an earned mark in Save.
        /// </summary>
        public bool Owned(ItemDef d) => d != null && (d.Starter || Save.HasEarned(d.Id));

        public MenuPicture Picture => Route == MenuRoute.Rider ? MenuPicture.RiderClose : MenuPicture.World;
        /// <summary>
        /// The close camera follows the focused slot only while gear is being browsed on the gear
        /// tab, and is -1 otherwise.
        /// </summary>
        public int CameraSlot => Route != MenuRoute.Rider || Tab != MenuTab.Gear || Confirmed || Name.Editing
            ? -1 : SlotFocus;
        public bool Dim => Route == MenuRoute.Tapes || Route == MenuRoute.Settings;

        /// <summary>Whether this slot wears something other than what it had when the menu opened — so
        /// nothing is drawn against a change that was put back.</summary>
        public bool Changed(int slot) => !string.Equals(Worn[slot], OpenedWith[slot], StringComparison.Ordinal);
    }
}
