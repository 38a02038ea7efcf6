/*
 * Builds a list of named panel fixtures (a name, a background key and a PanelState each) and
 * renders every one into a PNG in the folder given by -onlinePanelSheet. It writes a log beside
 * them and then quits the game. Boot runs once after the first scene loads and adds the component
 * only when that argument is present. Start waits for the main menu, sets up an offscreen capture
 * and walks States(). Menu fixtures are drawn by setting the static OnlinePanel.Forced around a
 * single camera render; the others are painted onto a loaded background texture. States builds its
 * fixtures per control family through the helpers S, F, P, Station, Party and Round, and At turns
 * a sign's fractional corner into pixels on a clone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Online.Match;
using NorvaLor.Online.Party;
using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// The online panels' stills: -onlinePanelSheet names a folder, and one still per fixture is written into it,
    /// from OnlinePanel with OnlinePanel.Forced onto the camera's own rendering (menu fixtures) or onto a saved
    /// background (bg-NAME.png in the same folder). A log of every still goes to fixture.txt, then the game quits.
    /// </summary>
    public sealed class PanelFixture : MonoBehaviour
    {
        /// <summary>
        /// Sixteen capital Ws, used wherever a fixture needs a long name or line. party-eight-wide
        /// takes Wide.Substring(b), so row 0 gets all 16 letters and row 3 gets 13.
        /// </summary>
        public const string Wide = "WWWWWWWWWWWWWWWW";

        /// <summary>
        /// Each entry becomes two menu fixtures per family, one join and one chip, named by the
        /// entry's two-digit index. Reordering or inserting entries therefore renames the files
        /// after that point. With everyWording false, only the first three entries are used.
        /// </summary>
        public static readonly string[] Refusals =
        {
            "NO SUCH CODE, OR THE CODE HAS EXPIRED: ASK FOR A NEW ONE",
            "THAT IS NOT A CODE: SIX TO TWELVE LETTERS AND DIGITS",
            "A CODE IS SIX LETTERS AND DIGITS",
            "NO INTERNET: THE ONLINE SERVICE CANNOT BE REACHED",
            "SIGN-IN TO THE ONLINE SERVICE FAILED: TRY AGAIN",
            "THE ONLINE SERVICE REFUSED: TRY LATER",
            "THE ONLINE SERVICE DID NOT ANSWER: TRY AGAIN",
            "NOBODY ANSWERED",
            "THAT IS NOT AN ADDRESS",
            "FULL, OR NOBODY THERE: ASK FOR A NEW CODE",
            "FULL: TWO ARE ALREADY PLAYING",
            "NOBODY THERE",
            "THE CONNECTION FAILED",
            "THE PORT IS TAKEN",
            "PLAYING OVER THE INTERNET IS NOT IN THIS BUILD",
            "THE ONLINE SERVICE COULD NOT START",
            "A DIFFERENT BUILD OF THE GAME",
            "A DIFFERENT VERSION OF THE GAME",
            "A DIFFERENT COURSE",
            "A DIFFERENT GEAR LIST",
            "A DIFFERENT RIDER",
            "DIFFERENT RULES: TUNING WAS CHANGED IN THE PANEL",
            "IN A RUN: TRY WHEN THEY ARE BACK DOWNSTAIRS",
            "TURNED AWAY",
            "THE HOST REMOVED YOU",
            "ONLINE PLAY NEEDS THE MENU AND THE STATION",
            "-join NEEDS A CODE OR AN ADDRESS",
        };

        /// <summary>
        /// Each entry becomes one "words" fixture on the station background, added once after the
        /// family loop and not per family. With everyWording false, only the first two are used.
        /// </summary>
        public static readonly string[] Ends =
        {
            "THE HOST LEFT",
            "THE CONNECTION WAS LOST",
            "THE CONNECTION BROKE",
            "THE CONNECTION FELL TOO FAR BEHIND",
            "THE ONLINE SERVICE CLOSED THE ROOM",
            "YOUR FRIEND LEFT: NO WINNER",
            "YOUR FRIEND LEFT: WAITING FOR A FRIEND",
            "THE START WAS CANCELLED (NO ANSWER): READY AGAIN",
            "YOUR FRIEND LEFT",
        };

        /// <summary>
        /// Each step gives a station-host-step fixture, and Steps[0] is also the relay line in
        /// party-signing-in. With everyWording false, only the first step is drawn as a station
        /// fixture.
        /// </summary>
        public static readonly string[] Steps =
        {
            "SIGNING IN TO THE ONLINE SERVICE",
            "GETTING A CODE",
            "OPENING THE ROOM",
            "LOOKING UP THE CODE",
            "CONNECTING TO YOUR FRIEND",
        };

        /// <summary>
        /// Keyboard must stay first: with everyWording false, States breaks at the first family
        /// that is not Keyboard, so any other order would leave the list with no family fixtures at
        /// all.
        /// </summary>
        private static readonly ControlFamily[] Families =
            { ControlFamily.Keyboard, ControlFamily.PlayStation, ControlFamily.Xbox, ControlFamily.Gamepad };

        /// <summary>
        /// Three riding lines and two watching lines; Round's pause loops run focus 0 to 2 and 0 to
        /// 1 to match these counts.
        /// </summary>
        private static readonly string[] PauseRiding = { "RESUME", "GIVE UP THIS RUN", "LEAVE THE SESSION" };
        private static readonly string[] PauseWatching = { "RESUME", "LEAVE THE SESSION" };

        /// <summary>
        /// The output folder. Boot assigns it right after AddComponent, which is before Unity calls
        /// Start.
        /// </summary>
        private string dir;

        /// <summary>
        /// Background is either "menu", which renders through the camera, or a key N that Start
        /// looks up as bg-N.png in the output folder.
        /// </summary>
        public struct Fixture
        {
            public string Name;
            public string Background;
            public PanelState State;
        }

        /// <summary>
        /// AfterSceneLoad runs this once, after the first scene has loaded, without any object in
        /// the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // A null result means the argument is absent, so a normal run creates nothing.
            var sheet = OnlineSession.Arg(Environment.GetCommandLineArgs(), "-onlinePanelSheet");
            if (sheet == null) return;
            var go = new GameObject("Online panel fixture");
            // Keeps the object and its coroutine alive through scene loads while it waits for the
            // menu.
            DontDestroyOnLoad(go);
            go.AddComponent<PanelFixture>().dir = sheet;
        }

        private IEnumerator Start()
        {
            // Creates the folder and any missing parents; an existing folder is fine.
            Directory.CreateDirectory(dir);

            // 1. Until the menu is up: the online panels attach from the menu, and the still is of them.
            int menuFrames = 0;
            // Waits for 300 frames in a row with the panel on the main menu, restarting the count
            // on any frame it is not. It gives up after 3600 frames in all, for example one minute
            // at 60 fps, and carries on either way; the log then says the menu is NOT up.
            for (var i = 0; i < 3600 && menuFrames < 300; i++)
            {
                var panel = OnlinePanel.Instance;
                // A missing OnlinePanel instance counts as not on the menu and resets the count to
                // zero.
                menuFrames = panel != null && panel.OnMainMenuNow ? menuFrames + 1 : 0;
                yield return null;
            }

            // The size chosen here sets both the capture and the exact size every saved background
            // has to match. The fallback given is 1600 by 900.
            var size = LookViews.ParseSize(OnlineSession.Arg(Environment.GetCommandLineArgs(), "-stillSize"),
                new Vector2Int(1600, 900));
            var log = new StringBuilder();
            log.Append("fixture stills at ").Append(size.x).Append('x').Append(size.y)
                .Append(", main menu ").Append(menuFrames >= 300 ? "up" : "NOT up").Append('\n');

            // Resumes at the end of the frame, after rendering, before the capture is created.
            yield return new WaitForEndOfFrame();
            var cap = new OffscreenCapture(size.x, size.y);
            var flow = GameFlow.Instance;
            // Prefers the stage's camera and falls back to Camera.main. This can still be null,
            // and then every menu fixture is logged as FAIL with no camera.
            var cam = flow != null && flow.Stage != null && flow.Stage.Camera != null
                ? flow.Stage.Camera : Camera.main;
            var sz = new Vector2(size.x, size.y);
            // A missing font is logged as MISSING; pf is still passed on to PanelBuild.Build as it
            // is.
            var pf = PanelFont.Get();
            log.Append("font ").Append(pf != null ? pf.Font.name : "MISSING").Append('\n');

            // The box the sign's corner is placed in; the whole still unless -sheetBgBox gives X,Y,W,H.
            var box = new Rect(0f, 0f, size.x, size.y);
            // Example: "-sheetBgBox 100,50,800,450" gives a box at 100,50 that is 800 by 450. Text
            // with other than four comma parts is ignored, and the box stays the whole still.
            var raw = OnlineSession.Arg(Environment.GetCommandLineArgs(), "-sheetBgBox");
            if (raw != null)
            {
                var parts = raw.Split(',');
                // Parsed with the invariant culture, so a decimal point is always "." whatever the
                // machine's locale.
                if (parts.Length == 4)
                    box = new Rect(
                        float.Parse(parts[0], CultureInfo.InvariantCulture),
                        float.Parse(parts[1], CultureInfo.InvariantCulture),
                        float.Parse(parts[2], CultureInfo.InvariantCulture),
                        float.Parse(parts[3], CultureInfo.InvariantCulture));
            }

            foreach (var f in States())
            {
                // The sign's place in pixels: the screen's for the menu, the box's for the rest. Clones — no fixture accumulates.
                var state = f.Background == "menu" ? At(f.State, sz) : At(f.State, sz, box);
                // Each fixture is written as fixture-NAME.png; a name used twice would overwrite
                // the earlier file.
                var path = Path.Combine(dir, "fixture-" + f.Name + ".png");
                try
                {
                    Texture2D tex;
                    if (f.Background == "menu")
                    {
                        // This continue, like the SKIP ones below, also skips the one-frame yield
                        // at the end of the loop, so skipped fixtures take no frame.
                        if (cam == null) { log.Append("FAIL ").Append(f.Name).Append(": no camera\n"); continue; }
                        // Forced is set only for this one render. The finally clears it even if
                        // Render throws, so the live panel is not left showing a fixture.
                        OnlinePanel.Forced = state;
                        try { tex = cap.Render(cam, true); }
                        finally { OnlinePanel.Forced = null; }
                        File.WriteAllBytes(path, tex.EncodeToPNG());
                    }
                    else
                    {
                        // Behind the panel: the saved background for this fixture's place, which must match the still's size.
                        var bgPath = Path.Combine(dir, "bg-" + f.Background + ".png");
                        // A missing background is a SKIP, not a FAIL, and no file is written for
                        // that fixture.
                        if (!File.Exists(bgPath)) { log.Append("SKIP ").Append(f.Name).Append(": no ").Append(bgPath).Append('\n'); continue; }
                        // The 2 by 2 size is only a start: LoadImage resizes the texture to the
                        // loaded image.
                        var bg = new Texture2D(2, 2, TextureFormat.RGB24, false, false);
                        bg.LoadImage(File.ReadAllBytes(bgPath));
                        // A background of another size is skipped with its actual size logged, for
                        // example "background 1280x720". Its texture is destroyed first.
                        if (bg.width != size.x || bg.height != size.y)
                        {
                            log.Append("SKIP ").Append(f.Name).Append(": background ")
                                .Append(bg.width).Append('x').Append(bg.height).Append('\n');
                            UnityEngine.Object.Destroy(bg);
                            continue;
                        }

                        // A fresh texture of the still's exact size. Because the sizes were
                        // checked to match, the copied pixel array has exactly width times height
                        // entries.
                        tex = new Texture2D(size.x, size.y, TextureFormat.RGB24, false, false);
                        tex.SetPixels32(bg.GetPixels32());
                        UnityEngine.Object.Destroy(bg);
                        // Paints the built layout over the background pixels; Apply(false) then
                        // pushes the result without mipmaps before encoding.
                        PanelPainter.OntoStill(tex, PanelBuild.Build(state, sz, pf));
                        tex.Apply(false);
                        File.WriteAllBytes(path, tex.EncodeToPNG());
                        // Only the background branch destroys its texture here; the menu branch
                        // keeps the one returned by cap.Render.
                        UnityEngine.Object.Destroy(tex);
                    }

                    // The layout is built again for the log in both branches. It records the item
                    // count and the shrink factor to three decimals, for example "shrunk 0.875".
                    var lay = PanelBuild.Build(state, sz, pf);
                    log.Append("STILL ").Append(f.Name).Append(": ").Append(lay.Items.Count)
                        .Append(" items, shrunk ").Append(lay.Shrunk.ToString("0.000", CultureInfo.InvariantCulture)).Append('\n');
                }
                catch (Exception e) { log.Append("FAIL ").Append(f.Name).Append(": ").Append(e.Message).Append('\n'); }
                // One frame per written fixture.
                yield return null;
            }

            cap.Dispose();
            File.WriteAllText(Path.Combine(dir, "fixture.txt"), log.ToString());
            Debug.Log("[Online] the panel's fixture stills: " + dir);
            // Quits with exit code 0 whatever was logged; failures show only in fixture.txt.
            Application.Quit(0);
        }

        /// <summary>The sign's corner as a fraction of the screen, turned into pixels (a clone; the fixture stays).</summary>
        public static PanelState At(PanelState s, Vector2 size)
        {
            // Uses the whole still as the box. At 1600 by 900, a sign at 0.62, 0.22 lands at pixel
            // 992, 198.
            return At(s, size, new Rect(0f, 0f, size.x, size.y));
        }

        /// <summary>The sign's corner as a fraction of the box, turned into pixels (a clone; the fixture stays).</summary>
        public static PanelState At(PanelState s, Vector2 size, Rect box)
        {
            // With no sign, the same object is returned, not a clone, so a caller must not change
            // the result expecting the fixture to stay as it was.
            if (!s.Sign) return s;
            var at = s.Clone();
            // Worked example: box 100,50,800,450 and SignAt 0.62, 0.22 give 100 + 0.62 × 800 = 596
            // and 50 + 0.22 × 450 = 149. Only SignAt is moved.
            at.SignAt = new Vector2(box.x + s.SignAt.x * box.width, box.y + s.SignAt.y * box.height);
            return at;
        }

        /// <summary>
        /// Every fixture: the menu and walkthrough bodies, the station, the party and the round in every control
        /// family (each family its own files), then the session's end words.
        /// </summary>
        public static List<Fixture> States(bool everyWording = true)
        {
            // With everyWording false, the list keeps just the keyboard family, the first three
            // refusals, the first relay step and the first two end words.
            var list = new List<Fixture>();
            foreach (var f in Families)
            {
                if (!everyWording && f != ControlFamily.Keyboard) break;
                var fam = Fam(f);
                // The index of this family's first fixture, used at the end of the pass to stamp
                // the family onto everything added for it.
                var from = list.Count;

                list.Add(F("menu-chip" + fam, "menu", OnlinePanel.MenuState(0, 0, "", "", false, f, false)));
                for (var i = 0; i < 4; i++)
                    list.Add(F("menu-choose-focus" + i + fam, "menu", OnlinePanel.MenuState(1, i, "", "", false, f, false)));
                list.Add(F("menu-join-empty" + fam, "menu", OnlinePanel.MenuState(2, 2, "", "", false, f, false)));
                list.Add(F("menu-join-code" + fam, "menu", OnlinePanel.MenuState(2, 2, "R7KLCL", "", false, f, false)));
                list.Add(F("menu-join-address" + fam, "menu", OnlinePanel.MenuState(2, 2, "192.168.100.200:47700", "", false, f, false)));
                list.Add(F("menu-join-long-address" + fam, "menu", OnlinePanel.MenuState(2, 2, "my-friends-macbook-pro.local:47700", "", false, f, false)));
                for (var i = 0; i < Refusals.Length; i++)
                {
                    if (!everyWording && i > 2) break;
                    var why = Refusals[i];
                    // The two-digit index keeps the names in order: index 7 for PlayStation gives
                    // menu-join-refusal07-playstation, and the last entry gives refusal26.
                    var n = i.ToString("00", CultureInfo.InvariantCulture);
                    list.Add(F("menu-join-refusal" + n + fam, "menu", OnlinePanel.MenuState(2, 2, "R7KLCX", why, true, f, false)));
                    list.Add(F("menu-chip-refusal" + n + fam, "menu", OnlinePanel.MenuState(0, 0, "", why, false, f, false)));
                }
                list.Add(F("walk-chip" + fam, "station", OnlinePanel.MenuState(0, 0, "", "", false, f, true)));
                list.Add(F("walk-chip-lost" + fam, "station",
                    OnlinePanel.MenuState(0, 0, "", "THE CONNECTION WAS LOST", false, f, true)));
                list.Add(F("walk-chip-hostleft" + fam, "station",
                    OnlinePanel.MenuState(0, 0, "", "THE HOST LEFT", false, f, true)));
                for (var i = 0; i < 4; i++)
                    list.Add(F("walk-choose-focus" + i + fam, "station", OnlinePanel.MenuState(1, i, "", "", false, f, true)));
                list.Add(F("walk-join-empty" + fam, "station", OnlinePanel.MenuState(2, 2, "", "", false, f, true)));
                list.Add(F("walk-join-address" + fam, "station", OnlinePanel.MenuState(2, 2, "192.168.100.200:47700", "", false, f, true)));
                // A refused join with the attempted code still typed: the failure row beside the code.
                list.Add(F("walk-join-refusal" + fam, "station", OnlinePanel.MenuState(2, 2, "R7KLCX",
                    "A CODE IS SIX LETTERS AND DIGITS", true, f, true)));
                // The helpers are given the background keys they use, so those fixtures read
                // bg-station.png, bg-guest-station.png, bg-start.png, bg-street.png and
                // bg-table.png.
                Station(list, f, fam, "station", "guest-station", everyWording);
                Party(list, f, fam, "station", "guest-station");
                Round(list, f, fam, "start", "street", "table");
                // Overrides whatever family MenuState or S set. This works because PanelState is a
                // reference type: list[i] is a copy of the Fixture struct, but its State points at
                // the same object.
                for (var i = from; i < list.Count; i++) list[i].State.Family = f;
            }
            // The end words are added once, after all families, so they carry no family suffix and
            // are not stamped with a family.
            for (var i = 0; i < Ends.Length; i++)
            {
                if (!everyWording && i > 1) break;
                var end = Ends[i];
                // end is declared inside the loop, so each lambda captures its own word.
                list.Add(F("words" + i, "station",
                    S("words", PanelState.Screen.Words, s => s.Words = end)));
            }
            return list;
        }

        /// <summary>A prompt in a family's own words for the key.</summary>
        private static PanelState.Prompt P(FlowKey k, ControlFamily f, string label)
        {
            // The key's word for the family comes from FlowKeys.Word, so the same prompt reads
            // differently in each family's files.
            return new PanelState.Prompt(FlowKeys.Word(k, f), label);
        }

        /// <summary>A fixture's state: host over the relay with a code, both names set, then the fixture's own changes.</summary>
        private static PanelState S(string name, PanelState.Screen show, Action<PanelState> edit = null)
        {
            // A new object on each call, so no fixture shares a state with another.
            var s = new PanelState
            {
                Show = show, Name = name, MyName = "ZAIN", OtherName = "FRIEND",
                IsHost = true, ViaRelay = true, JoinCode = "R7KLCL", Dots = 3,
            };
            // The edit runs after the defaults, so a fixture can override any of them, for example
            // IsHost or JoinCode.
            if (edit != null)
                edit(s);
            return s;
        }

        private static Fixture F(string name, string bg, PanelState s)
        {
            return new Fixture { Name = name, Background = bg, State = s };
        }

        /// <summary>The file-name suffix of a family: none for the keyboard.</summary>
        private static string Fam(ControlFamily f)
        {
            // Example: PlayStation gives "-playstation" and Xbox gives "-xbox". This suffix ends
            // every family-dependent file name.
            return f == ControlFamily.Keyboard ? "" : "-" + f.ToString().ToLowerInvariant();
        }

        /// <summary>The station's prompts: copy the code when there is one, ready or not ready, start when both are ready, leave.</summary>
        private static PanelState.Prompt[] StationPrompts(ControlFamily f, bool ready, bool canStart, bool copy)
        {
            // The order is fixed: copy, then the ready toggle, then start, then leave. For
            // example, (f, true, true, false) gives NOT READY, START, LEAVE THE SESSION.
            var ps = new List<PanelState.Prompt>();
            if (copy)
                ps.Add(new PanelState.Prompt(OnlinePanel.CopyWord(f), "COPY THE CODE"));
            ps.Add(P(FlowKey.ToggleReady, f, ready ? "NOT READY" : "READY"));
            if (canStart)
                ps.Add(P(FlowKey.Start, f, "START"));
            ps.Add(P(FlowKey.HoldLeave, f, "LEAVE THE SESSION"));
            return ps.ToArray();
        }

        /// <summary>
        /// The party's bodies (alone, invited, signing in, four, eight wide names), the lobby's readiness bodies,
        /// the leaderboard and the guest's party.
        /// </summary>
        private static void Party(List<Fixture> l, ControlFamily f, string fm, string St, string Gs)
        {
            // The party's prompts: optional invite, then the ready toggle, then leave. There is no
            // start prompt, unlike StationPrompts.
            PanelState.Prompt[] Prompts(bool ready, bool invite)
            {
                var ps = new List<PanelState.Prompt>();
                if (invite)
                    ps.Add(new PanelState.Prompt(OnlinePanel.CopyWord(f), "INVITE FRIEND"));
                ps.Add(P(FlowKey.ToggleReady, f, ready ? "NOT READY" : "READY"));
                ps.Add(P(FlowKey.HoldLeave, f, "LEAVE THE SESSION"));
                return ps.ToArray();
            }

            // Sets all five readiness fields together so the lobby fixtures differ only in these
            // arguments. The ready key's word comes from this family.
            void ReadyCall(PanelState s, bool ready, int notReady, int left)
            {
                s.ReadyCall = true;
                s.MyReady = ready;
                s.ReadyKey = FlowKeys.Word(FlowKey.Ready, f);
                s.NotReady = notReady;
                s.LobbyLeftS = left;
            }

            l.Add(F("party-alone" + fm, St, S("party", PanelState.Screen.Station, s =>
            {
                // PRow makes place 0 the leader, so the single row is both leader and me.
                PartyBody(s, new[] { PRow("ZAIN", 0, false, true) });
                s.Prompts = Prompts(false, true);
            })));
            l.Add(F("party-alone-invited" + fm, St, S("party", PanelState.Screen.Station, s =>
            {
                PartyBody(s, new[] { PRow("ZAIN", 0, false, true) });
                s.Invited = true;
                s.Prompts = Prompts(false, true);
            })));
            l.Add(F("party-signing-in" + fm, St, S("party", PanelState.Screen.Station, s =>
            {
                PartyBody(s, new[] { PRow("ZAIN", 0, false, true) });
                // Cleared after PartyBody, which always sets the invite link; calling them the
                // other way round would put the link back.
                s.InviteLink = "";
                s.PartyWaiting = true;
                s.RelayStep = Steps[0];
                s.Prompts = Prompts(false, false);
            })));
            l.Add(F("party-four" + fm, St, S("party", PanelState.Screen.Station, s =>
            {
                PartyBody(s, new[]
                {
                    PRow("ZAIN", 0, true, true),
                    PRow("FRIEND", 1, true, talking: true),
                    PRow("MAYA", 2, false),
                    PRow("THEO", 3, true),
                });
                s.Prompts = Prompts(true, true);
            })));
            l.Add(F("party-eight-wide" + fm, St, S("party", PanelState.Screen.Station, s =>
            {
                var rows = new PartyRow[8];
                // Ready on even b, me only at b = 0 and talking at b = 3. The name for b > 0 is
                // Wide minus b letters, giving widths from 15 down to 9.
                for (byte b = 0; b < 8; b++)
                    rows[b] = PRow(b == 0 ? Wide : Wide.Substring(b), b, b % 2 == 0, b == 0, b == 3);
                PartyBody(s, rows);
                s.Prompts = Prompts(true, false);
            })));
            l.Add(F("lobby-press-to-ready" + fm, St, S("party", PanelState.Screen.Station, s =>
            {
                PartyBody(s, new[] { PRow("ZAIN", 0, false, true), PRow("FRIEND", 1, true) });
                // With one of two players not ready, NotReady is 1 and LobbyLeftS is -1. The other
                // lobby fixtures pass 42 and 7 instead.
                ReadyCall(s, false, 1, -1);
                s.Prompts = Prompts(false, true);
            })));
            l.Add(F("lobby-ready-waiting" + fm, St, S("party", PanelState.Screen.Station, s =>
            {
                PartyBody(s, new[] { PRow("ZAIN", 0, true, true), PRow("FRIEND", 1, false), PRow("MAYA", 2, false) });
                ReadyCall(s, true, 2, 42);
                s.Prompts = Prompts(true, true);
            })));
            l.Add(F("lobby-clock-eight" + fm, St, S("party", PanelState.Screen.Station, s =>
            {
                var rows = new PartyRow[8];
                for (byte b = 0; b < 8; b++)
                    rows[b] = PRow(b == 0 ? "ZAIN" : "RIDER " + b, b, b % 3 != 0, b == 0);
                PartyBody(s, rows);
                ReadyCall(s, false, 3, 7);
                s.Prompts = Prompts(false, false);
                // These positions are used as given; At only moves SignAt and does not touch
                // Heads.
                s.Heads = new[]
                {
                    new PanelState.Head { At = new Vector2(520f, 560f), InFront = true, Name = "FRIEND", Ready = true },
                    new PanelState.Head { At = new Vector2(820f, 600f), InFront = true, Name = "MAYA", Ready = false },
                };
            })));

            // The standings the lobby shows after a round.
            var board = new[]
            {
                "1ST   MAYA   1,850   4 RUNS",
                "2ND   THEO   1,407   3 RUNS",
                "2ND   ZAIN   1,407   2 RUNS",
                "4TH   " + Wide + "   1,150   5 RUNS",
                "5TH   ARI   800   1 RUN",
                "6TH   BO   NO RUN   2 RUNS",
                "7TH   BEA   NO RUN   0 RUNS",
                "8TH   FRIEND   LEFT   1 RUN",
            };
            l.Add(F("leaderboard-eight" + fm, "table", S("leaderboard", PanelState.Screen.Table, s =>
            {
                s.Party = true;
                s.Title = "LEADERBOARD";
                // Each fixture gets a new list seeded from board, so the two leaderboard fixtures
                // do not add to each other's lines: eight standings plus two lines, ten in all.
                s.Lines = new List<string>(board) { "MAYA WINS", "BACK TO THE LOBBY IN 12 S" }.ToArray();
                s.Prompts = new[] { P(FlowKey.Confirm, f, "BACK TO LOBBY") };
            })));
            l.Add(F("leaderboard-waiting" + fm, "table", S("leaderboard", PanelState.Screen.Table, s =>
            {
                s.Party = true;
                s.Title = "LEADERBOARD";
                // No prompts are set, so this fixture shows the board with whatever prompts the
                // state has by default.
                s.Lines = new List<string>(board) { "MAYA WINS", "WAITING FOR THE OTHERS" }.ToArray();
            })));

            // The guest's party: the host leads, no invite link.
            l.Add(F("party-guest" + fm, Gs, S("party", PanelState.Screen.Station, s =>
            {
                // The guest's own row is place 1 with me set, and ZAIN at place 0 leads.
                PartyBody(s, new[] { PRow("FRIEND", 1, false, true), PRow("ZAIN", 0, true) });
                s.IsHost = false;
                s.InviteLink = "";
                s.Prompts = Prompts(false, false);
            })));
        }

        /// <summary>A party body: the rows, the invite link, and whether anyone else is there.</summary>
        internal static void PartyBody(PanelState s, PartyRow[] rows)
        {
            // Every caller gets the fixed invite link. The ones that must show none clear
            // InviteLink after this call.
            s.Party = true;
            s.PartyRows = rows;
            s.InviteLink = "keeper://join/R7KLCL";
            // A single row means nobody else is present; any more rows set OtherPresent.
            s.OtherPresent = rows.Length > 1;
        }

        /// <summary>One party row; place 0 leads.</summary>
        internal static PartyRow PRow(string name, byte place, bool ready, bool me = false, bool talking = false)
        {
            // Leader comes only from place 0 and cannot be passed in.
            return new PartyRow
            {
                Name = name, Place = place, Ready = ready,
                Leader = place == 0, Me = me, Talking = talking,
            };
        }

        /// <summary>
        /// The station's bodies: the host's relay steps, the code, direct addresses, the friend's readiness,
        /// the notices, and the guest's station and joining.
        /// </summary>
        private static void Station(List<Fixture> l, ControlFamily f, string fm, string St, string Gs, bool every)
        {
            // step is copied inside the loop so each lambda keeps its own step.
            for (var i = 0; i < Steps.Length; i++)
            {
                if (!every && i > 0) break;
                var step = Steps[i];
                l.Add(F("station-host-step" + i + fm, St, S("station", PanelState.Screen.Station, s =>
                {
                    // With no code yet, the copy prompt is left off.
                    s.JoinCode = "";
                    s.RelayStep = step;
                    s.Prompts = StationPrompts(f, false, false, false);
                })));
            }

            l.Add(F("station-host-code" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                s.Prompts = StationPrompts(f, false, false, true);
            })));
            l.Add(F("station-host-code-copied" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                s.Copied = true;
                s.Prompts = StationPrompts(f, false, false, true);
            })));
            l.Add(F("station-host-code-holdx" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                // The same 0.6 Hold is used in street-riding-holdx and in the marker fixtures.
                s.Hold = 0.6f;
                s.Prompts = StationPrompts(f, false, false, true);
            })));
            l.Add(F("station-host-direct" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                s.ViaRelay = false;
                s.JoinCode = "";
                s.HostAddresses = new[] { "192.168.100.200:47700", "10.0.0.12:47700" };
                s.Prompts = StationPrompts(f, false, false, false);
            })));

            // The friend is there, with the sign left of centre.
            Action<PanelState> friend = s =>
            {
                s.OtherPresent = true;
                s.Sign = true;
                s.SignAt = new Vector2(0.62f, 0.22f);
            };
            l.Add(F("station-friend-none-ready" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                friend(s);
                s.Prompts = StationPrompts(f, false, false, false);
            })));
            l.Add(F("station-friend-other-ready" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                friend(s);
                s.OtherReady = true;
                s.Prompts = StationPrompts(f, false, false, false);
            })));
            l.Add(F("station-friend-me-ready" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                friend(s);
                s.MyReady = true;
                s.Prompts = StationPrompts(f, true, false, false);
            })));
            l.Add(F("station-friend-both-ready" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                friend(s);
                s.OtherReady = true;
                s.MyReady = true;
                s.CanStart = true;
                s.Prompts = StationPrompts(f, true, true, false);
            })));
            l.Add(F("station-friend-poor" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                friend(s);
                s.Poor = true;
                s.Message = "THE START WAS CANCELLED (NO ANSWER): READY AGAIN";
                s.Prompts = StationPrompts(f, false, false, false);
            })));
            l.Add(F("station-notice-downstairs" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                friend(s);
                s.Message = "FRIEND WENT DOWNSTAIRS";
                s.Prompts = StationPrompts(f, false, false, false);
            })));
            l.Add(F("station-notice-friend-left" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                // friend is not applied here, so there is no sign. JoinCode keeps S's default, and
                // the copy prompt is shown with it.
                s.Message = "YOUR FRIEND LEFT";
                s.Prompts = StationPrompts(f, false, false, true);
            })));
            l.Add(F("station-friend-wide-names" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                friend(s);
                s.MyName = Wide;
                s.OtherName = Wide;
                s.MyReady = true;
                s.Prompts = StationPrompts(f, true, false, false);
            })));

            l.Add(F("station-friend-quiet" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                friend(s);
                s.Poor = true;
                s.Message = "NOTHING FROM YOUR FRIEND: WAITING 9 S";
                s.Prompts = StationPrompts(f, false, false, false);
            })));
            l.Add(F("station-host-rehost-code" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                // A different code from the default, so this still shows a replaced code.
                s.JoinCode = "H9RHRL";
                s.Message = "THE CODE STOPPED WORKING: GIVE THEM THE NEW CODE";
                s.Prompts = StationPrompts(f, false, false, true);
            })));
            l.Add(F("station-host-lost-waiting" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                s.Message = "THE CONNECTION WAS LOST: WAITING FOR A FRIEND";
                s.Prompts = StationPrompts(f, false, false, true);
            })));
            l.Add(F("station-host-direct-lost" + fm, St, S("station", PanelState.Screen.Station, s =>
            {
                s.ViaRelay = false;
                s.JoinCode = "";
                s.HostAddresses = new[] { "192.168.100.200:47700", "10.0.0.12:47700" };
                s.Message = "THE CONNECTION WAS LOST: WAITING FOR A FRIEND";
                s.Prompts = StationPrompts(f, false, false, false);
            })));

            // The guest sees itself as FRIEND and the host as ZAIN. The cleared code means no copy
            // prompt.
            l.Add(F("station-guest" + fm, Gs, S("station", PanelState.Screen.Station, s =>
            {
                friend(s);
                s.IsHost = false;
                s.JoinCode = "";
                s.MyName = "FRIEND";
                s.OtherName = "ZAIN";
                s.MyReady = true;
                s.Prompts = StationPrompts(f, true, false, false);
            })));
            l.Add(F("station-guest-joining" + fm, Gs, S("joining", PanelState.Screen.Joining, s =>
            {
                s.IsHost = false;
                s.Address = "r7klcl";
                s.RelayStep = "CONNECTING TO YOUR FRIEND";
                s.Prompts = new[] { P(FlowKey.Back, f, "CANCEL") };
            })));
            l.Add(F("station-guest-joining-direct" + fm, Gs, S("joining", PanelState.Screen.Joining, s =>
            {
                s.IsHost = false;
                s.ViaRelay = false;
                s.Address = "192.168.100.200:47700";
                s.Prompts = new[] { P(FlowKey.Back, f, "CANCEL") };
            })));
        }

        /// <summary>
        /// The round's bodies: the countdown, riding and watching, the pause menus, the quiet-friend line,
        /// the friend's marker in every arrow, the sign far and behind, and the results table.
        /// </summary>
        private static void Round(List<Fixture> l, ControlFamily f, string fm, string Start, string Street, string Table)
        {
            l.Add(F("start-3-host" + fm, Start, S("countdown", PanelState.Screen.Countdown, s =>
            {
                s.Title = "3";
                s.OtherPresent = true;
            })));
            l.Add(F("start-1-guest" + fm, Start, S("countdown", PanelState.Screen.Countdown, s =>
            {
                s.Title = "1";
                s.OtherPresent = true;
                s.MyName = "FRIEND";
                s.OtherName = "ZAIN";
            })));
            l.Add(F("start-go-wide" + fm, Start, S("countdown", PanelState.Screen.Countdown, s =>
            {
                s.Title = "GO";
                s.OtherPresent = true;
                s.MyName = Wide;
                s.OtherName = Wide;
            })));

            // These arrays are shared by reference by every fixture of this family that uses them.
            var riding = new[] { P(FlowKey.Pause, f, "MENU"), P(FlowKey.HoldLeave, f, "GIVE UP") };
            var watching = new[] { P(FlowKey.Pause, f, "MENU") };
            var pause = new[] { P(FlowKey.Down, f, "MOVE"), P(FlowKey.Confirm, f, "CHOOSE"), P(FlowKey.Back, f, "RESUME") };
            Action<PanelState> other = s =>
            {
                s.OtherPresent = true;
                s.Sign = true;
                // Round fixtures put the sign at 0.55, 0.42. Fixtures that assign SignAt after
                // calling other override it.
                s.SignAt = new Vector2(0.55f, 0.42f);
            };

            string Row(string who, string how, string score, string time)
            {
                // Fields are joined with three spaces, for example "ZAIN   MADE IT   1,407   30.7
                // S".
                return who + "   " + how + "   " + score + "   " + time;
            }

            void Results(string name, string[] lines, PanelState.Prompt[] ps)
            {
                // Every results fixture is on the table background, with the family suffix added
                // to its name.
                l.Add(F(name + fm, Table, S("table", PanelState.Screen.Table, s =>
                {
                    s.OtherPresent = true;
                    s.Title = "RESULTS";
                    s.Lines = lines;
                    s.Prompts = ps;
                })));
            }

            l.Add(F("street-riding" + fm, Street, S("Riding", PanelState.Screen.Round, s =>
            {
                other(s);
                s.Lines = new[] { "FRIEND  1,407" };
                s.Prompts = riding;
            })));
            l.Add(F("street-riding-99999-wide" + fm, Street, S("Riding", PanelState.Screen.Round, s =>
            {
                other(s);
                s.OtherName = Wide;
                s.SignName = Wide;
                s.Lines = new[] { Wide + "  99,999" };
                s.Prompts = riding;
            })));
            l.Add(F("street-riding-holdx" + fm, Street, S("Riding", PanelState.Screen.Round, s =>
            {
                other(s);
                s.Hold = 0.6f;
                s.Lines = new[] { "FRIEND  1,407" };
                s.Prompts = riding;
            })));
            l.Add(F("street-riding-poor" + fm, Street, S("Riding", PanelState.Screen.Round, s =>
            {
                other(s);
                s.Poor = true;
                s.Lines = new[] { "FRIEND  1,407" };
                s.Prompts = riding;
            })));

            var endings = new[] { "YOU FELL", "YOU MADE IT", "YOU GAVE UP" };
            foreach (var ending in endings)
            {
                // Substring(4) drops "YOU ", so "YOU MADE IT" becomes street-watching-made-it and
                // "YOU GAVE UP" becomes street-watching-gave-up.
                l.Add(F("street-watching-" + ending.Substring(4).Replace(' ', '-').ToLowerInvariant() + fm, Street,
                    S("Watching", PanelState.Screen.Round, s =>
                    {
                        other(s);
                        s.Title = ending;
                        s.Lines = new[] { "WATCHING FRIEND  1,407" };
                        s.Prompts = watching;
                    })));
            }
            for (var i = 0; i < 3; i++)
            {
                // The copy is needed: a for loop's variable is shared across iterations, so
                // capturing i directly would give every lambda 3.
                var focus = i;
                l.Add(F("street-pause-riding" + i + fm, Street, S("Riding-pause" + i, PanelState.Screen.Round, s =>
                {
                    other(s);
                    s.Title = "PAUSED: THE RACE GOES ON";
                    s.Lines = PauseRiding;
                    s.Focus = focus;
                    s.Prompts = pause;
                })));
            }
            for (var i = 0; i < 2; i++)
            {
                var focus = i;
                l.Add(F("street-pause-watching" + i + fm, Street, S("Watching-pause" + i, PanelState.Screen.Round, s =>
                {
                    other(s);
                    s.Title = "PAUSED: THE RACE GOES ON";
                    s.Lines = PauseWatching;
                    s.Focus = focus;
                    s.Prompts = pause;
                })));
            }

            // Built once per family and reused by every quiet fixture in it, including the marker
            // and table ones.
            var quiet = RoundFlow.QuietLine(PanelBuild.Q(Wide), 10);
            l.Add(F("start-3-quiet" + fm, Start, S("countdown", PanelState.Screen.Countdown, s =>
            {
                s.Title = "3";
                s.OtherPresent = true;
                s.OtherName = Wide;
                s.Lines = new[] { quiet };
            })));
            l.Add(F("street-riding-quiet" + fm, Street, S("Riding", PanelState.Screen.Round, s =>
            {
                other(s);
                s.OtherName = Wide;
                s.Poor = true;
                s.Lines = new[] { Wide + "  99,999", quiet };
                s.Prompts = riding;
            })));
            l.Add(F("street-watching-quiet" + fm, Street, S("Watching", PanelState.Screen.Round, s =>
            {
                other(s);
                s.Title = "YOU FELL";
                s.Lines = new[] { "WATCHING " + Wide + "  99,999", quiet };
                s.Prompts = watching;
            })));
            l.Add(F("street-pause-riding-quiet" + fm, Street, S("Riding-pause2", PanelState.Screen.Round, s =>
            {
                other(s);
                s.Title = "PAUSED: THE RACE GOES ON";
                // The three riding lines plus the quiet line, with focus on the third.
                s.Lines = new[] { PauseRiding[0], PauseRiding[1], PauseRiding[2], quiet };
                s.Focus = 2;
                s.Prompts = pause;
            })));

            // One riding marker fixture per MarkerArrow value in every family. The watching and
            // pause variants are added only in the keyboard pass.
            foreach (MarkerArrow arrow in Enum.GetValues(typeof(MarkerArrow)))
            {
                // arrow is a foreach variable, so each iteration's lambdas capture their own
                // value.
                Action<PanelState> mark = s =>
                {
                    s.Marker = true;
                    s.MarkerWords = FriendMarker.Words(Wide, 999);
                    s.MarkerArrow = FriendMarker.ArrowName(arrow);
                    s.MarkerTurn = FriendMarker.Turn(arrow);
                };
                var arrowName = FriendMarker.ArrowName(arrow).ToLowerInvariant();
                l.Add(F("street-marker-" + arrowName + fm, Street, S("Riding", PanelState.Screen.Round, s =>
                {
                    other(s);
                    mark(s);
                    s.Lines = new[] { Wide + "  99,999", quiet };
                    s.Prompts = riding;
                    s.Hold = 0.6f;
                })));
                if (f == ControlFamily.Keyboard)
                {
                    // No family suffix here, since these are added only in the keyboard pass; the
                    // stamp at the end of the family pass marks them Keyboard.
                    l.Add(F("street-marker-watching-" + arrowName, Street, S("Watching", PanelState.Screen.Round, s =>
                    {
                        other(s);
                        mark(s);
                        s.Title = "YOU FELL";
                        s.Lines = new[] { "WATCHING FRIEND  1,407" };
                        s.Prompts = watching;
                    })));
                    l.Add(F("street-marker-pause-" + arrowName, Street, S("Riding-pause0", PanelState.Screen.Round, s =>
                    {
                        other(s);
                        mark(s);
                        s.Title = "PAUSED: THE RACE GOES ON";
                        s.Lines = PauseRiding;
                        s.Focus = 0;
                        s.Prompts = pause;
                    })));
                }
            }

            l.Add(F("street-sign-far" + fm, Street, S("Riding", PanelState.Screen.Round, s =>
            {
                other(s);
                // Set after other, so this position replaces 0.55, 0.42.
                s.SignAt = new Vector2(0.48f, 0.47f);
                s.Lines = new[] { "FRIEND  0" };
                s.Prompts = riding;
            })));
            l.Add(F("street-sign-behind" + fm, Street, S("Riding", PanelState.Screen.Round, s =>
            {
                other(s);
                // Only SignInFront changes; the sign keeps other's position.
                s.SignInFront = false;
                s.Lines = new[] { "FRIEND  0" };
                s.Prompts = riding;
            })));

            var again = new[] { P(FlowKey.Confirm, f, "RUN IT BACK"), P(FlowKey.Back, f, "STATION") };
            Results("table-win", new[] { Row("ZAIN", "MADE IT", "1,407", "30.7 S"), Row("FRIEND", "FELL", "0", "4.7 S"), "ZAIN WINS" }, again);
            Results("table-loss", new[] { Row("ZAIN", "MADE IT, A FALL", "812", "31.0 S"), Row("FRIEND", "MADE IT", "1,407", "30.6 S"), "FRIEND WINS" }, again);
            Results("table-draw", new[] { Row("ZAIN", "MADE IT", "1,407", "30.7 S"), Row("FRIEND", "MADE IT", "1,407", "30.7 S"), "A DRAW" }, again);
            Results("table-both-fell", new[] { Row("ZAIN", "FELL", "0", "4.7 S"), Row("FRIEND", "FELL", "0", "8.7 S"), "NOBODY MADE IT" }, again);
            Results("table-gave-up", new[] { Row("ZAIN", "GAVE UP", "0", "3.7 S"), Row("FRIEND", "FELL", "0", "1.4 S"), "NOBODY MADE IT" }, again);
            Results("table-out-of-time", new[] { Row("ZAIN", "MADE IT", "2,210", "58.2 S"), Row("FRIEND", "OUT OF TIME", "0", "-"), "ZAIN WINS" }, again);
            // An empty prompt array rather than null: the table is drawn with no prompts at all.
            Results("table-nokeys", new[] { Row("ZAIN", "FELL", "0", "4.7 S"), Row("FRIEND", "FELL", "0", "8.7 S"), "NOBODY MADE IT" }, new PanelState.Prompt[0]);
            // After one choice, only the other choice is offered.
            Results("table-chosen-runitback",
                new[] { Row("ZAIN", "FELL", "0", "4.7 S"), Row("FRIEND", "FELL", "0", "8.7 S"), "NOBODY MADE IT", "RUN IT BACK: WAITING FOR FRIEND" },
                new[] { P(FlowKey.Back, f, "STATION INSTEAD") });
            Results("table-chosen-station",
                new[] { Row("ZAIN", "FELL", "0", "4.7 S"), Row("FRIEND", "FELL", "0", "8.7 S"), "NOBODY MADE IT", "STATION: WAITING FOR FRIEND" },
                new[] { P(FlowKey.Confirm, f, "RUN IT BACK INSTEAD") });
            Results("table-hold",
                new[] { Row("ZAIN", "FELL", "0", "4.7 S"), Row("FRIEND", "FELL", "0", "8.7 S"), "NOBODY MADE IT", "RUN IT BACK: TO THE TOP" },
                new PanelState.Prompt[0]);
            Results("table-chosen-quiet",
                new[] { Row(Wide, "FELL", "0", "4.7 S"), Row(Wide, "FELL", "0", "8.7 S"), "NOBODY MADE IT", "RUN IT BACK: WAITING FOR " + Wide, quiet },
                new[] { P(FlowKey.Back, f, "STATION INSTEAD") });
            Results("table-hold-quiet",
                new[] { Row("ZAIN", "FELL", "0", "4.7 S"), Row("FRIEND", "FELL", "0", "8.7 S"), "NOBODY MADE IT", "RUN IT BACK: TO THE TOP", quiet },
                new PanelState.Prompt[0]);
            // Wide names, scores of 99,999 and times over ten minutes, all in one table.
            Results("table-wide-99999-10min",
                new[] { Row(Wide, "MADE IT, A FALL", "99,999", "612.3 S"), Row(Wide, "MADE IT", "99,999", "659.9 S"), Wide + " WINS" },
                again);
        }
    }
}
