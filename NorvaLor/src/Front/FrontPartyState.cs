/*
 * Turns a panel state into a flat display model for either the party lobby or the results board,
 * and lays that model out as a list of draw items. FromPanel reads the live panel state, and
 * StandIn builds sample states keyed by name for preview. FrontPartyLayout.Build takes either kind
 * and sends board states to Board; otherwise it walks a running y cursor down a left column,
 * drawing heading, rider rows, notices and buttons. Text and Lay return the x just past what they
 * drew, and callers use that value as the next x, so elements chain left to right. Boxes record
 * their item index so the labels and icons inside them can point back to it through On.
 */
using System.Collections.Generic;
using NorvaLor.Menu;
using NorvaLor.Online;
using NorvaLor.Online.Match;
using NorvaLor.Online.Party;
using UnityEngine;

namespace NorvaLor.Front
{
    /// <summary>
    /// The party lobby and the results board, as drawn on the front screen.
    /// </summary>
    public sealed class FrontPartyState
    {
        /// <summary>
        /// Copied from the panel with a "live-" prefix, or set to the preview key in StandIn; the
        /// layout puts "party." in front of it to form the list's State.
        /// </summary>
        public string Name = "";
        /// <summary>
        /// Drawn top to bottom in array order; the count also drives the "N OF 8" tag and the
        /// open-seat row.
        /// </summary>
        public Rider[] Riders = new Rider[0];
        public bool Leader = true;
        /// <summary>
        /// Sign-in progress text; the layout trims its trailing dots and adds its own animated
        /// ones.
        /// </summary>
        public string Step = "";
        public bool SigningIn;              // the sign-in step holds the lobby still
        /// <summary>
        /// CanInvite and CanFind are read only when Buttons is null, to build the default button
        /// row.
        /// </summary>
        public bool CanInvite = true;
        public bool CanFind = true;
        public bool Invited;
        public string InviteLink = "";
        public bool InLobby;
        /// <summary>
        /// Seconds until the session starts; any negative value hides the countdown line.
        /// </summary>
        public int ClockS = -1;
        public bool MeReady;
        /// <summary>
        /// Count of riders still to ready up; zero or less hides the waiting line.
        /// </summary>
        public int NotReady = 0;
        public string FindLine = "";
        public string Mode = "GOUGH ST. — 5 MINUTES — BEST RUN WINS";
        public string Notice = "";
        /// <summary>
        /// Fill fraction of a hold-to-press; clamped to 0..1 and drawn as a bar under any button
        /// whose key starts with "HOLD". Zero or less draws no bar.
        /// </summary>
        public float Hold;
        public string ReadyKey = "";        // the prompt the lobby asks of a rider who is not ready
        public PanelState.Prompt[] Buttons; // null on a stand-in

        /// <summary>
        /// When set, Build switches to the board layout and ignores every lobby field.
        /// </summary>
        public bool Board;
        /// <summary>
        /// Winner and After are filled from leaderboard lines that do not split into four columns.
        /// </summary>
        public string Winner = "";
        public string After = "";
        public Place[] Places = new Place[0];

        /// <summary>
        /// One lobby row; Me highlights the local rider, and Leader feeds both the row tag and the
        /// lobby heading.
        /// </summary>
        public struct Rider
        {
            public string Name;
            public bool Me;
            public bool Leader;
            public bool Ready;
            public bool Talking;
        }

        /// <summary>
        /// One board row, held as preformatted text; a Best of "NO RUN" or "LEFT" is dimmed on rows
        /// below the first.
        /// </summary>
        public struct Place
        {
            public string Pos;
            public string Name;
            public string Best;
            public string Runs;
            public bool Me;
        }

        /// <summary>Reads the party lobby or the leaderboard from the panel state;
        /// null for any other screen.</summary>
        public static FrontPartyState FromPanel(PanelState st)
        {
            // A null panel gives a null model, the same as an unknown screen.
            if (st == null) return null;

            // The lobby needs both the Party flag and the Station screen; either one alone falls
            // through to the board check.
            if (st.Party && st.Show == PanelState.Screen.Station)
            {
                FrontPartyState s = new FrontPartyState
                {
                    Name = "live-" + st.Name,
                    Leader = st.IsHost,
                    SigningIn = st.PartyWaiting,
                    Step = st.RelayStep ?? "",
                    Invited = st.Invited,
                    InviteLink = st.InviteLink ?? "",
                    InLobby = st.ReadyCall,
                    MeReady = st.MyReady,
                    NotReady = st.NotReady,
                    ClockS = st.LobbyLeftS,
                    FindLine = st.FindWords ?? "",
                    Notice = st.Message ?? "",
                    Hold = st.Hold,
                    Buttons = st.Prompts,
                    ReadyKey = st.ReadyKey ?? ""
                };
                // Keeps the built-in mode line when the panel supplies none.
                if (!string.IsNullOrEmpty(st.ModeWords)) s.Mode = st.ModeWords;
                List<Rider> riders = new List<Rider>();
                // Rows are copied in panel order, so the rider list keeps the panel's ordering.
                foreach (PartyRow row in st.PartyRows)
                    riders.Add(new Rider { Name = row.Name, Me = row.Me, Leader = row.Leader, Ready = row.Ready, Talking = row.Talking });
                s.Riders = riders.ToArray();
                s.CanInvite = false;       // the lobby spells that out itself
                s.CanFind = false;
                return s;
            }

            // The board is recognised by its exact, case-sensitive title text.
            if (st.Show == PanelState.Screen.Table && st.Title == "LEADERBOARD")
            {
                FrontPartyState s = new FrontPartyState { Name = "live-" + st.Name, Board = true, Buttons = st.Prompts };
                List<Place> places = new List<Place>();
                foreach (string line in st.Lines)
                {
                    // "POS   RIDER   BEST   RUNS"
                    string[] cols = line.Split(new[] { "   " }, System.StringSplitOptions.None);
                    // Split on exactly three spaces; a line with four pieces is a place row, as in
                    // "1ST   NAME   13,400   6 RUNS". Me is set by matching the name column
                    // against the local name.
                    if (cols.Length == 4)
                    {
                        places.Add(new Place { Pos = cols[0], Name = cols[1], Best = cols[2], Runs = cols[3], Me = cols[1] == st.MyName });
                        continue;
                    }
                    // Of the other lines, one ending " WINS" or starting "A DRAW" or "NOBODY"
                    // becomes Winner and anything else becomes After. If several lines qualify,
                    // the last one overwrites the rest.
                    if (line.EndsWith(" WINS", System.StringComparison.Ordinal) || line.StartsWith("A DRAW", System.StringComparison.Ordinal) || line.StartsWith("NOBODY", System.StringComparison.Ordinal))
                        s.Winner = line;
                    else
                        s.After = line;
                }
                s.Places = places.ToArray();
                return s;
            }
            return null;
        }

        /// <summary>A sample state for each named party screen, for preview.</summary>
        public static FrontPartyState StandIn(string which, float t)
        {
            FrontPartyState s = new FrontPartyState { Name = which };
            // Uses the player's shown name when the game flow, its model and a non-empty name are
            // all present, else a fixed fallback.
            string typed = GameFlow.Instance != null && GameFlow.Instance.Model != null && !string.IsNullOrEmpty(GameFlow.Instance.Model.Name.Shown)
                ? GameFlow.Instance.Model.Name.Shown : "RIDER 01";

            // Any key not listed falls to the default case: a full eight-rider lobby with the
            // local rider ready, so no open-seat row is drawn.
            switch (which)
            {
                case "signing":
                    // Build hides the open-seat row while SigningIn is set, and the cleared flags
                    // leave only LEAVE in the default buttons.
                    s.SigningIn = true;
                    s.Step = "SIGNING IN TO THE ONLINE SERVICE";
                    s.CanInvite = s.CanFind = false;
                    s.Riders = new[] { MakeRider(typed, true, true), };
                    break;
                case "alone":
                    s.Riders = new[] { MakeRider(typed, true, true) };
                    break;
                case "invited":
                    s.Riders = new[] { MakeRider(typed, true, true) };
                    s.Invited = true;
                    s.InviteLink = "HTTPS://PARTY.EXAMPLE/JOIN/K7Q2XD";
                    break;
                case "friends":
                    // Four riders, the local one marked leader and ready, so Build titles the
                    // party "YOUR PARTY" with four open seats.
                    s.Riders = new[] { MakeRider(typed, true, true, true), MakeRider("MARCUS", false, false, true, true), MakeRider("DEV"), MakeRider("JESS", false, false, true) };
                    break;
                case "lobby":
                    // Six riders with the local one not ready, so Build draws the PRESS … TO READY
                    // UP box and "WAITING FOR 3 RIDERS".
                    s.InLobby = true; s.MeReady = false; s.NotReady = 3; s.ClockS = 42; s.CanFind = false;
                    s.Riders = new[] { MakeRider(typed, true, true), MakeRider("MARCUS", false, false, true, true), MakeRider("DEV"), MakeRider("JESS", false, false, true), MakeRider("KAIJU"), MakeRider("NOVA", false, false, true) };
                    break;
                case "board":
                    // A sample board with the local rider in second place, drawn in the highlight
                    // colour.
                    s.Board = true;
                    s.Winner = "MARCUS WINS";
                    s.After = "BACK TO THE LOBBY IN 12 S";
                    s.Places = new[]
                    {
                        new Place { Pos = "1ST", Name = "MARCUS", Best = "13,400", Runs = "6 RUNS" },
                        new Place { Pos = "2ND", Name = typed, Best = "12,660", Runs = "5 RUNS", Me = true },
                        new Place { Pos = "3RD", Name = "JESS", Best = "9,330", Runs = "7 RUNS" },
                        new Place { Pos = "4TH", Name = "DEV", Best = "NO RUN", Runs = "0 RUNS" }
                    };
                    break;
                default:
                    s.InLobby = true; s.MeReady = true; s.NotReady = 2; s.ClockS = 17; s.CanFind = false;
                    s.Riders = new[] { MakeRider(typed, true, true, true), MakeRider("MARCUS", false, false, true), MakeRider("DEV"), MakeRider("JESS", false, false, true, true), MakeRider("KAIJU", false, false, true), MakeRider("NOVA", false, false, true), MakeRider("SLOWBURNWWWW", false, false, true), MakeRider("THE LONGEST NAME") };
                    break;
            }
            return s;
        }

        /// <summary>
        /// Every flag defaults to false, so MakeRider(name) gives a plain, not-ready, silent
        /// member.
        /// </summary>
        internal static Rider MakeRider(string n, bool me = false, bool lead = false, bool ready = false, bool talk = false) =>
            new Rider { Name = n, Me = me, Leader = lead, Ready = ready, Talking = talk };
    }

    /// <summary>
    /// Stateless layout that turns a FrontPartyState into panel draw items; every design size is
    /// multiplied by the screen unit u.
    /// </summary>
    public static class FrontPartyLayout
    {
        // Help copy is set smaller than body copy.
        const float HintCap = 11.5f;
        /// <summary>
        /// Design-unit y where the lobby heading sits before scaling.
        /// </summary>
        const float Top = 140f;

        /// <summary>
        /// Forwards to the shared menu text helper; callers treat its return as the x just past the
        /// drawn text.
        /// </summary>
        static float Text(PanelList l, string w, float cap, float x, float cy, Color32 c, bool right, float u, IPanelMeasure m)
            => FrontMenuLayout.Text(l, w, cap, x, cy, c, right, u, m);

        public static PanelList Build(Vector2 size, FrontPartyState s, ControlFamily f, FrontData d, IPanelMeasure m)
        {
            // Board states take a separate layout and share only the helpers below.
            if (s.Board) return Board(size, s, f, d, m);

            PanelList list = new PanelList { State = "party." + s.Name };
            // Screen-scaled unit; every size below is written in design units times u.
            float u = FrontMenuLayout.Unit(size);
            float left = Mathf.Round(96f * u);
            float y = Top * u;

            // Two backdrops: a full-height panel behind the left column and a short strip across
            // the top right.
            FrontMenuLayout.Ground(list, new Rect(0f, 0f, left + 720f * u, size.y), true, 0.66f, 0f);
            FrontMenuLayout.Ground(list, new Rect(size.x - 520f * u, 0f, 520f * u, 175f * u), false, 0.75f, 0f);

            string head = "YOUR PARTY";
            if (s.Riders.Length != 0 && !s.Riders[0].Me) head = "YOUR PARTY";
            // The first leader who is not the local rider renames the heading to "NAME'S PARTY";
            // otherwise it stays "YOUR PARTY".
            foreach (FrontPartyState.Rider r in s.Riders) if (r.Leader && !r.Me) { head = r.Name + "'S PARTY"; break; }

            float after = Text(list, head, 34f, left, y, Paper, false, u, m);
            // Seat count against a fixed eight, the same limit used by the open-seat row.
            Text(list, s.Riders.Length + " OF 8", 17f, after + 20f * u, y + 6f * u, Soft, false, u, m);
            y += 40f * u;
            Text(list, s.Mode, HintCap, left, y, Faint, false, u, m);
            y += 22f * u;

            // Rule under the heading, at least one pixel high even when u is small.
            list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = new Rect(left, Mathf.Round(y), Mathf.Round(560f * u), Mathf.Max(1f, Mathf.Round(u))), Colour = new Color32(255, 255, 255, 85), On = -1 });
            y += 16f * u;

            // Each rider's avatar is a face bearing the first letter of the name.
            float mark = Mathf.Round(32f * u);
            float rowH = 44f * u;
            int nameCap = PanelBuild.PxFor(12f, u, m);
            foreach (FrontPartyState.Rider r in s.Riders)
            {
                float cy = y + rowH * 0.5f;
                // The avatar legend is the name's first character, or "?" for an empty or null
                // name.
                ButtonIcon face = new ButtonIcon { Shape = IconShape.Face, Sign = FaceSign.Letter, Legend = string.IsNullOrEmpty(r.Name) ? "?" : r.Name.Substring(0, 1) };
                float nx = PanelIcons.Lay(list, new[] { face }, left, cy, mark, nameCap, Mathf.Max(1f, Mathf.Round(1.6f * u)), m, 0, -1) + 16f * u;
                nx = Text(list, r.Name, 17f, nx, cy, r.Me ? Paper : new Color32(255, 255, 255, 238), false, u, m) + 12f * u;
                if (r.Me) nx = Text(list, "YOU", 10f, nx, cy, Faint, false, u, m) + 14f * u;
                if (r.Leader) nx = Text(list, "LEADER", 10f, nx, cy, Faint, false, u, m) + 14f * u;

                // Ready status sits in a fixed column 330 units from the left edge, however long
                // the name and tags are.
                float status = left + 330f * u;
                if (r.Ready) { CheckMark(list, status, cy, 15f * u, Go, u); Text(list, "READY", 11f, status + 22f * u, cy, Go, false, u, m); }
                else Text(list, "NOT READY", 11f, status, cy, Faint, false, u, m);
                if (r.Talking) Text(list, "TALKING", 10f, status + 104f * u, cy, Tape, false, u, m);
                y += rowH;
            }

            // Shown while seats remain and sign-in is not under way; one rider gives "7 OPEN SEATS
            // — INVITE A FRIEND TO RIDE WITH YOU", and seven give "1 OPEN SEAT" with no invite
            // text.
            if (s.Riders.Length < 8 && !s.SigningIn)
            {
                float cy = y + rowH * 0.5f;
                ButtonIcon plus = new ButtonIcon { Shape = IconShape.Face, Sign = FaceSign.Letter, Legend = "+" };
                float nx = PanelIcons.Lay(list, new[] { plus }, left, cy, mark, nameCap, Mathf.Max(1f, Mathf.Round(1.1f * u)), m, 0, -1) + 16f * u;
                int open = 8 - s.Riders.Length;
                Text(list, open + (open == 1 ? " OPEN SEAT" : " OPEN SEATS") + (s.Riders.Length == 1 ? " — INVITE A FRIEND TO RIDE WITH YOU" : ""), HintCap, nx, cy, Faint, false, u, m);
                y += rowH;
            }
            if (s.SigningIn)
            {
                // Dot count is 1 + (int)(Now × 2) mod 3, cycling 1, 2, 3 every half second; at Now
                // = 1.2 that is 1 + 2 = 3 dots. The step's own trailing dots are trimmed first so
                // they do not stack.
                Text(list, (string.IsNullOrEmpty(s.Step) ? "SIGNING IN TO THE ONLINE SERVICE" : s.Step.TrimEnd('.')) + new string('.', 1 + (int)(UiClock.Now * 2f) % 3), HintCap, left, y + 18f * u, Soft, false, u, m);
                y += 40f * u;
            }
            if (s.Invited)
            {
                y += 8f * u;
                Text(list, "INVITE COPIED: SEND IT TO A FRIEND", 12f, left, y + 10f * u, Tape, false, u, m);
                Text(list, s.InviteLink, 10.5f, left, y + 32f * u, Soft, false, u, m);
                y += 50f * u;
            }
            if (!string.IsNullOrEmpty(s.FindLine)) { Text(list, s.FindLine, HintCap, left, y + 14f * u, Soft, false, u, m); y += 32f * u; }
            if (!string.IsNullOrEmpty(s.Notice)) { Text(list, s.Notice, HintCap, left, y + 14f * u, Tape, false, u, m); y += 32f * u; }

            // Prompts from the panel are used as given; only when they are null is a row built
            // from CanFind, Leader and CanInvite.
            PanelState.Prompt[] buttons = s.Buttons ?? StandInButtons(s, f);
            // Buttons sit 118 units above the bottom unless content has pushed y further down, in
            // which case they go 24 units below it.
            float buttonY = Mathf.Max(y + 24f * u, size.y - 118f * u);
            float bx = left;
            for (int i = 0; i < buttons.Length; i++)
            {
                // The primary button is found by its label text; it is 64 units high against 46,
                // so the others drop 9 units to share its vertical centre.
                bool primary = buttons[i].Label == "FIND MATCH";
                Rect br = Button(list, buttons[i].Key, buttons[i].Label, f, bx, primary ? buttonY : buttonY + 9f * u, primary ? 64f : 46f, primary ? 24f : 15f, primary, u, m);
                // The hold bar runs 4 units under the button, its width set by the clamped Hold
                // fraction.
                if (buttons[i].Key.StartsWith("HOLD", System.StringComparison.Ordinal) && s.Hold > 0f)
                    list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = new Rect(br.x, br.yMax + 4f * u, br.width * Mathf.Clamp01(s.Hold), Mathf.Max(2f, Mathf.Round(3f * u))), Colour = Paper, On = -1 });
                // Buttons chain left to right with a 10-unit gap.
                bx = br.xMax + 10f * u;
            }

            if (s.InLobby)
            {
                // The ready area is centred at 62% of the screen width, off to the right of the
                // rider column.
                float cx = size.x * 0.62f;
                float rowY = size.y - 150f * u;
                if (s.ClockS >= 0)
                    Centre(list, "THE SESH STARTS IN " + s.ClockS.ToString(System.Globalization.CultureInfo.InvariantCulture) + " S", 13f, cx, rowY - 62f * u, Paper, u, m);

                int readyCap = PanelBuild.PxFor(22f, u, m);
                // The panel's ready prompt wins; if it is empty, the control family's default
                // ready key is used.
                string readyKey = string.IsNullOrEmpty(s.ReadyKey) ? FlowKeys.Word(FlowKey.Ready, f) : s.ReadyKey;
                if (!s.MeReady)
                {
                    ButtonIcon[] prompt = ButtonIcons.Parse(readyKey, f);
                    float kh = Mathf.Round(PanelIcons.High(m.Cap(readyCap)) * 1.1f);
                    // The box width is summed before drawing so it can be centred: 24 padding,
                    // PRESS, 12 gap, key icons, 12 gap, TO READY UP, 24 padding. It must match the
                    // Label and Lay sequence below.
                    float w = 24f * u + m.Measure("PRESS", readyCap).x + 12f * u + PanelIcons.Width(prompt, kh, readyCap, m) + 12f * u + m.Measure("TO READY UP", readyCap).x + 24f * u;
                    Rect box = new Rect(Mathf.Round(cx - w * 0.5f), Mathf.Round(rowY - 30f * u), Mathf.Round(w), Mathf.Round(60f * u));
                    // The index is taken before the block is added, so the outline, label and
                    // icons can point back to the box through On.
                    int back = list.Items.Count;
                    list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = box, Colour = new Color32(Ink.r, Ink.g, Ink.b, 242), On = -1 });
                    list.Items.Add(new PanelItem { Kind = PanelKind.Outline, R = box, Colour = Paper, Line = Mathf.Max(1f, Mathf.Round(2f * u)), On = back });
                    float at = FrontMenuLayout.Label(list, "PRESS", readyCap, box, box.x + 24f * u, box.center.y, Paper, back, m) + 12f * u;
                    at = PanelIcons.Lay(list, prompt, at, box.center.y, kh, readyCap, Mathf.Max(1f, Mathf.Round(1.5f * u)), m, 0, back) + 12f * u;
                    FrontMenuLayout.Label(list, "TO READY UP", readyCap, box, at, box.center.y, Paper, back, m);
                }
                else
                {
                    // The width of the tick and gap (26 units) plus READY lets the pair be centred
                    // on cx.
                    float w = 26f * u + m.Measure("READY", readyCap).x;
                    CheckMark(list, cx - w * 0.5f, rowY, 20f * u, Go, u);
                    Text(list, "READY", 22f, cx - w * 0.5f + 26f * u, rowY, Go, false, u, m);
                }
                if (s.NotReady > 0)
                    Centre(list, "WAITING FOR " + s.NotReady + (s.NotReady == 1 ? " RIDER" : " RIDERS"), HintCap, cx, rowY + 46f * u, Soft, u, m);
            }
            FrontMenuLayout.CornerOnly(list, d, size, u, m);
            return list;
        }

        /// <summary>
        /// Results board: the heading starts lower than in the lobby, and rows fill a 560-unit-wide
        /// column.
        /// </summary>
        static PanelList Board(Vector2 size, FrontPartyState s, ControlFamily f, FrontData d, IPanelMeasure m)
        {
            PanelList list = new PanelList { State = "party." + s.Name };
            float u = FrontMenuLayout.Unit(size);
            float w = Mathf.Round(560f * u);
            float left = Mathf.Round(96f * u);
            float y = 250f * u;

            FrontMenuLayout.Ground(list, new Rect(0f, 0f, left + 720f * u, size.y), true, 0.66f, 0f);
            Text(list, "LEADERBOARD", 34f, left, y, Paper, false, u, m);
            y += 40f * u;
            Text(list, "GOUGH ST. — BEST RUN IN 5 MINUTES", HintCap, left, y, Faint, false, u, m);
            y += 22f * u;
            list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = new Rect(left, Mathf.Round(y), w, Mathf.Max(1f, Mathf.Round(u))), Colour = new Color32(255, 255, 255, 102), On = -1 });
            y += 30f * u;

            foreach (FrontPartyState.Place p in s.Places)
            {
                Color32 ink = p.Me ? Tape : Paper;
                // Any row marked "1ST" gets the large 22-point style and 52-unit spacing; other
                // rows use 15 points and 36 units.
                if (p.Pos == "1ST")
                {
                    Text(list, p.Pos, 22f, left, y, ink, false, u, m);
                    Text(list, p.Name, 22f, left + 90f * u, y, ink, false, u, m);
                    // Best is right-aligned 130 units short of the column's right edge, and Runs
                    // is right-aligned at the edge itself.
                    Text(list, p.Best, 22f, left + w - 130f * u, y, ink, true, u, m);
                    Text(list, p.Runs, 11f, left + w, y + 2f * u, p.Me ? Tape : Soft, true, u, m);
                    y += 52f * u;
                }
                else
                {
                    Text(list, p.Pos, 15f, left, y, ink, false, u, m);
                    Text(list, p.Name, 15f, left + 90f * u, y, ink, false, u, m);
                    Text(list, p.Best, 15f, left + w - 130f * u, y, p.Best == "NO RUN" || p.Best == "LEFT" ? Faint : ink, true, u, m);
                    Text(list, p.Runs, 11f, left + w, y, p.Me ? Tape : Soft, true, u, m);
                    y += 36f * u;
                }
            }
            y += 14f * u;
            if (!string.IsNullOrEmpty(s.Winner)) { Text(list, s.Winner, 22f, left, y + 10f * u, Tape, false, u, m); y += 50f * u; }
            if (!string.IsNullOrEmpty(s.After)) { Text(list, s.After, HintCap, left, y, Soft, false, u, m); y += 34f * u; }

            // Without panel prompts, a single BACK TO LOBBY button uses the confirm key.
            PanelState.Prompt[] buttons = s.Buttons ?? new[] { new PanelState.Prompt(FlowKeys.Word(FlowKey.Confirm, f), "BACK TO LOBBY") };
            float bx = left;
            foreach (PanelState.Prompt p in buttons)
                bx = Button(list, p.Key, p.Label, f, bx, y + 6f * u, 52f, 17f, true, u, m).xMax + 10f * u;
            return list;
        }

        /// <summary>
        /// FIND MATCH appears only for a leader with CanFind; the keyboard gets the literal "F" key
        /// and other families the Start key word. INVITE FRIEND follows if CanInvite, and LEAVE
        /// with the hold-leave key is always last.
        /// </summary>
        static PanelState.Prompt[] StandInButtons(FrontPartyState s, ControlFamily f)
        {
            List<PanelState.Prompt> buttons = new List<PanelState.Prompt>();
            if (s.CanFind && s.Leader) buttons.Add(new PanelState.Prompt(f == ControlFamily.Keyboard ? "F" : FlowKeys.Word(FlowKey.Start, f), "FIND MATCH"));
            if (s.CanInvite) buttons.Add(new PanelState.Prompt(OnlinePanel.CopyWord(f), "INVITE FRIEND"));
            buttons.Add(new PanelState.Prompt(FlowKeys.Word(FlowKey.HoldLeave, f), "LEAVE"));
            return buttons.ToArray();
        }

        /// <summary>Draws a tick of side s centred on cy.</summary>
        static void CheckMark(PanelList list, float x, float cy, float s, Color32 c, float u)
        {
            // The square is rounded to whole pixels and centred vertically on cy, with a stroke of
            // at least 1.5 pixels.
            float px = Mathf.Round(s);
            list.Items.Add(new PanelItem { Kind = PanelKind.Icon, Check = true, R = new Rect(Mathf.Round(x), Mathf.Round(cy - px * 0.5f), px, px), Colour = c, Line = Mathf.Max(1.5f, Mathf.Round(2f * u)), On = -1 });
        }

        /// <summary>
        /// Measures the whole button before drawing, so the backing block can be added first; the
        /// layout runs padding, optional HOLD caption, key icons, gap, words, padding.
        /// </summary>
        static Rect Button(PanelList list, string key, string words, ControlFamily f, float x, float y, float high, float cap, bool big, float u, IPanelMeasure m)
        {
            int ink = PanelBuild.PxFor(cap, u, m);
            int small = PanelBuild.PxFor(15f, u, m);
            float h = Mathf.Round(high * u);
            float pad = Mathf.Round((big ? 22f : 14f) * u);
            float gap = Mathf.Round(12f * u);

            string release;
            // When the key is a hold key, its release part is what gets parsed into icons, and a
            // HOLD caption goes in front of them.
            bool hold = ButtonIcons.Hold(key, out release);
            ButtonIcon[] prompt = ButtonIcons.Parse(hold ? release : key, f);
            // Icon height comes from the small cap, 1.2 times larger on big buttons, and is capped
            // at the button height minus 8 units so it fits inside.
            float kh = Mathf.Round(Mathf.Min(PanelIcons.High(m.Cap(small)) * (big ? 1.2f : 1f), h - 8f * u));
            float captionW = hold ? m.Measure("HOLD", small).x + 8f * u : 0f;
            float w = pad + captionW + PanelIcons.Width(prompt, kh, small, m) + gap + m.Measure(words, ink).x + pad;

            Rect rect = new Rect(Mathf.Round(x), Mathf.Round(y), Mathf.Round(w), h);
            int back = list.Items.Count;
            list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = rect, Colour = new Color32(Ink.r, Ink.g, Ink.b, 235), On = -1 });
            // Only big buttons get an outline, tied to the block through back.
            if (big) list.Items.Add(new PanelItem { Kind = PanelKind.Outline, R = rect, Colour = Paper, Line = Mathf.Max(1f, Mathf.Round(2f * u)), On = back });

            float at = rect.x + pad;
            if (hold) at = FrontMenuLayout.Label(list, "HOLD", small, rect, at, rect.center.y, Soft, back, m) + 8f * u;
            at = PanelIcons.Lay(list, prompt, at, rect.center.y, kh, small, Mathf.Max(1f, Mathf.Round(1.3f * u)), m, 0, back) + gap;
            FrontMenuLayout.Label(list, words, ink, rect, at, rect.center.y, Paper, back, m);
            return rect;
        }

        /// <summary>
        /// Measures at the same pixel size that Text will use, then starts half that width left of
        /// cx.
        /// </summary>
        static void Centre(PanelList list, string words, float cap, float cx, float cy, Color32 c, float u, IPanelMeasure m)
        {
            float w = m.Measure(words, PanelBuild.PxFor(cap, u, m)).x;
            Text(list, words, cap, cx - w * 0.5f, cy, c, false, u, m);
        }

        static readonly Color32 Ink = PanelBuild.Ink;
        static readonly Color32 Paper = PanelBuild.Paper;
        /// <summary>
        /// Yellow highlight used for the local rider, notices, the winner line and the TALKING tag.
        /// </summary>
        static readonly Color32 Tape = new Color32(255, 229, 0, 255);
        static readonly Color32 Soft = new Color32(255, 255, 255, 196);
        static readonly Color32 Faint = new Color32(255, 255, 255, 140);
        static readonly Color32 Go = new Color32(92, 242, 138, 255);
    }
}
