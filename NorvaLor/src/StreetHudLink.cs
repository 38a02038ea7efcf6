/*
 * Pushes a StreetHudModel's per-frame state into an IHudSink and forwards a ComboScorer's events
 * into that same model. StreetHudBinder resolves one sink handle per named slot in its constructor
 * and keeps the last value sent for each slot, so Frame calls the sink only when a flag, text,
 * number or colour changes. Each Frame fires RunBegan first, then sends game-painted key widths
 * and flags, then visibility flags, texts and numbers, and finally the edge triggers counted by
 * the model. ScorerLink subscribes to one scorer at a time and stamps each trick, bank or loss
 * with the current run id and clock before handing it to the model.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using NorvaLor.Online;
using NorvaLor.Places;

namespace NorvaLor
{
    // Binds the street HUD model onto a HUD sink, sending each field only when it changes.
    public sealed class StreetHudBinder
    {
        /// <summary>
        /// When set and returning true, Frame forces results, pause, controls, new-best and bailed
        /// off for that frame and leaves PromptsWanted false; a null hook counts as false.
        /// </summary>
        public static Func<bool> OnlineRound;
        /// <summary>
        /// When set and returning true, Frame forces st.Hidden, which turns hudOn off and sets
        /// PromptsHidden.
        /// </summary>
        public static Func<bool> OnlineWatching;
        /// <summary>
        /// When true, promptsOn is sent false, but PromptsWanted is still computed so the game side
        /// can paint the prompts over the same time window.
        /// </summary>
        public static bool GamePaintsPrompts;
        /// <summary>
        /// Painted keys turn on only when this is true and the sink resolved the gamePaintsKeys
        /// handle.
        /// </summary>
        public static bool GamePaintsKeys;
        public static Func<bool> FileShown;

        public const float ResultCountDelay = 0.32f;   // the result count holds a beat first
        public const float ResultCountTime  = 0.60f;   // the roll-up, eased out to the total
        /// <summary>
        /// With a brief and a BriefDelay of 0.5, PLACE appears once the run age reaches 2.4 + 0.5 =
        /// 2.9 seconds.
        /// </summary>
        public const float PlaceAfterBrief = 2.4f;     // PLACE shows this long after the brief
        public static float LayoutScale = 1.2f;
        /// <summary>
        /// Prompts show while the run age lies in [PromptsFrom + BriefDelay, PromptsUntil +
        /// BriefDelay); with a BriefDelay of 0 that is 0.6 up to, but not including, 5.2.
        /// </summary>
        public const float PromptsFrom = 0.60f;        // prompts arrive a beat into the run
        public const float PromptsUntil = 5.2f;        // and leave at this run age
        public const string ResultLinePrefix = "GOLDEN LINE c/o GOUGH ST. SAN FRANCISCO, CA — ";  // the fallback when the current place has no title
        // The result line for where you are standing now. Goes through PlaceBoot.
        public static string ResultLinePrefixNow => (PlaceBoot.Current != null
            && !string.IsNullOrEmpty(PlaceBoot.Current.title)) ? "GOLDEN LINE c/o " + PlaceBoot.Current.title + " SAN FRANCISCO, CA — " : ResultLinePrefix;
        public const char LineBreak = '\n';

        /// <summary>
        /// The gamePaintsKeys handle is resolved only when the sink implements IKeyBoxReader and
        /// KeyBoxes.Supported accepts it, so a non-null reader means chip widths can be sent.
        /// </summary>
        public IKeyBoxReader KeyBoxReader => keysFlag.IsMissing ? null : keyBoxes;  // null when the sink cannot paint key boxes

        /// <summary>
        /// Reads the sentText cache rather than live bindings, so it returns what Frame last sent;
        /// before the first Frame every slot is null and the result is "".
        /// </summary>
        public string KeyText(KeyPlace p)
        {
            switch (p)
            {
                case KeyPlace.Rerun: return sentText[(int)P.KeyConfirm] ?? "";
                // sentFlag starts at -1, so the chip stays empty until mainMenuOn has actually
                // been sent true.
                case KeyPlace.Menu: return sentFlag[(int)P.MainMenuOn] == 1 ? sentText[(int)P.KeyCancel] ?? "" : "";  // a hidden chip paints empty rather than a stale glyph
                // Frame sends stationOffered true only during results, so outside results this
                // chip always paints empty.
                case KeyPlace.Down: return sentFlag[(int)P.StationOffered] == 1 ? sentText[(int)P.KeyStation] ?? "" : "";
                case KeyPlace.Bail: return sentText[(int)P.KeyRestart] ?? "";
                // Returns the whole newline-joined key column of the CONTROLS sheet.
                case KeyPlace.HudSheet: return sentText[(int)P.ControlsKeys] ?? "";
                case KeyPlace.Select: return sentText[(int)P.KeyConfirm] ?? "";  // PAUSE rows
                case KeyPlace.Resume:
                case KeyPlace.Back: return sentText[(int)P.KeyCancel] ?? "";
                case KeyPlace.Hide: return sentText[(int)P.KeyHide] ?? "";
            }
            return "";
        }
        /// <summary>
        /// True only when KeysPainted is true, the pause flag handle resolved, and every pause
        /// width this frame was positive.
        /// </summary>
        public bool PauseKeysPainted { get; private set; }
        /// <summary>
        /// Select maps to Confirm and Hide to HideHud; every other pause place, such as Resume or
        /// Back, maps to Cancel. An unbound action yields "".
        /// </summary>
        private string PauseKey(KeyPlace p)
        {
            switch (p)
            { 
                case KeyPlace.Select: return keys.Name(ControlAction.Confirm).Value ?? "";
                case KeyPlace.Hide: return keys.Name(ControlAction.HideHud).Value ?? "";
                default: return keys.Name(ControlAction.Cancel).Value ?? "";
            }
        }
        public bool KeysPainted { get; private set; }
        /// <summary>
        /// Bail and any place not listed map to Restart. The name is passed on as is, without null
        /// coalescing, to KeyPlaces.WidthUnits.
        /// </summary>
        private string ChipKey(KeyPlace p)
        {
            switch (p)
            {
                case KeyPlace.Rerun: return keys.Name(ControlAction.Confirm).Value;
                case KeyPlace.Menu: return keys.Name(ControlAction.Cancel).Value;
                case KeyPlace.Down: return keys.Name(ControlAction.Station).Value;
                default: return keys.Name(ControlAction.Restart).Value;
            }
        }
        /// <summary>
        /// The index in this array is also the index into keyWidths and keyWidthSent, which hold
        /// four entries each.
        /// </summary>
        private static readonly KeyPlace[] Chips = { KeyPlace.Rerun, KeyPlace.Menu, KeyPlace.Down, KeyPlace.Bail };

        /// <summary>
        /// PromptsWanted covers only state and timing, whoever paints the prompts; PromptsHidden
        /// mirrors this frame's st.Hidden for the painter.
        /// </summary>
        public bool PromptsWanted { get; private set; }
        public bool PromptsHidden { get; private set; }

        // The Street ride's own PRESS keys line, in caption order: PAUSE, RESTART, CONTROLS.
        // Unbound actions are left out.
        public void RidingPrompts(out string[] keyNames, out string[] words)
        {
            // A adds a name and its word only when the key name is non-empty, so keyNames[i]
            // always pairs with words[i].
            var k = new System.Collections.Generic.List<string>();
            var w = new System.Collections.Generic.List<string>();
            void A(ControlAction a, string word) { var n = keys.Name(a).Value; if (!string.IsNullOrEmpty(n)) { k.Add(n); w.Add(word); } }
            A(ControlAction.Pause, "PAUSE");
            A(ControlAction.Restart, "RESTART");
            A(ControlAction.Controls, "CONTROLS");
            keyNames = k.ToArray();
            words = w.ToArray();
        }

        public ControlFamily Family => keys.Family;

        public ControlKeys Keys => keys;

        private readonly IKeyBoxReader keyBoxes;
        private readonly HudHandle keysFlag;
        private readonly HudHandle pauseFlag;
        private readonly StreetHudModel model;
        private readonly ControlKeys keys;
        private readonly IHudSink sink;

        public StreetHudBinder(StreetHudModel model, ControlKeys keys, IHudSink sink)
        {
            this.model = model ?? throw new ArgumentNullException("model");
            this.keys = keys ?? throw new ArgumentNullException("keys");
            this.sink = sink ?? throw new ArgumentNullException("sink");
            // Holds the most recently constructed binder; building another replaces it.
            Current = this;
            // Every slot is resolved once by its Table name and kind. The sentinels make the first
            // send happen: null text, a -1 flag, a -1 colour that no uint equals, and a NaN number
            // that no value equals.
            for (int i = 0; i < (int)P.Count; i++)
            {
                handles[i] = sink.Resolve(Table[i].Name, Table[i].Kind);
                sentNumber[i] = float.NaN;  // unknown until the first send
                sentFlag[i] = -1;
                sentColor[i] = -1;
            }
            keyBoxes = sink as IKeyBoxReader;
            // Without chip support, both the flag and all four chip width handles stay Missing,
            // and Frame never sends them.
            keysFlag = KeyBoxes.Supported(keyBoxes, true) ? sink.Resolve("gamePaintsKeys", HudKind.Boolean) : HudHandle.Missing;
            for (int k = 0; k < Chips.Length; k++)
                keyWidths[k] = keysFlag.IsMissing ? HudHandle.Missing
                    : sink.Resolve(KeyBoxes.Box(Chips[k]) + "W", HudKind.Number);
            // The PAUSE tree is resolved only when the chip tree is, so PauseKeysPainted can never
            // be true without KeysPainted.
            pauseFlag = !keysFlag.IsMissing && KeyBoxes.PauseSupported(keyBoxes)
                ? sink.Resolve("gamePaintsPauseKeys", HudKind.Boolean) : HudHandle.Missing;
            for (int k = 0; k < KeyBoxes.PausePlaces.Length; k++)
                pauseWidths[k] = pauseFlag.IsMissing ? HudHandle.Missing
                    : sink.Resolve(KeyBoxes.Box(KeyBoxes.PausePlaces[k]) + "W", HudKind.Number);
            // seenRun starts one behind when any run has started, so the first Frame still fires
            // RunBegan for the run already under way. For example, a count of 3 gives 2, and Take
            // then reports 1. The other counters start at their current counts, so events from
            // before construction never fire.
            seenRun = model.RunStarted.Count > 0 ? model.RunStarted.Count - 1 : 0;
            seenTrick = model.TrickAdded.Count;
            seenGrew = model.PendingGrew.Count;
            seenMult = model.MultiplierUp.Count;
            seenBanked = model.Banked.Count;
            seenLost = model.Lost.Count;
            seenPush = model.PushUsed.Count;
            seenSecond = model.LowSecond.Count;
            seenFocus = model.FocusMoved.Count;
        }

        // The trigger counts already seen, so each trigger fires once.
        private int seenRun;
        private int seenTrick;
        private int seenGrew, seenMult, seenBanked, seenLost, seenPush, seenSecond, seenFocus;

        public void Frame(float now, float leftInset)
        {
            // RunBegan fires before any flag or text changes in this frame.
            if (model.RunStarted.Take(ref seenRun) > 0) Fire(P.RunBegan);

            // Game-painted keys: widths first, then the flag.
            KeysPainted = GamePaintsKeys && !keysFlag.IsMissing;
            // Sending every width before the flag means the flag never turns on while a chip width
            // is stale. A non-positive width stops the loop and turns painted keys off for this
            // frame; widths already sent before the break stay sent.
            if (KeysPainted)
                for (int k = 0; k < Chips.Length; k++)
                {
                    float w = KeyPlaces.WidthUnits(Chips[k], ChipKey(Chips[k]), keys.Family);
                    // Written as !(w > 0f) so that a NaN width is rejected too.
                    if (!(w > 0f)) { KeysPainted = false; break; }
                    // keyWidthSent starts at NaN, so each chip's first width is always sent.
                    if (keyWidthSent[k] != w) { keyWidthSent[k] = w; sink.SetNumber(keyWidths[k], w); }
                }
            sbyte kf = (sbyte)(KeysPainted ? 1 : 0);
            if (!keysFlag.IsMissing && keysFlagSent != kf) { keysFlagSent = kf; sink.SetBoolean(keysFlag, KeysPainted); }

            // Same order for the PAUSE tree: width first, flag second.
            PauseKeysPainted = KeysPainted && !pauseFlag.IsMissing;
            if (PauseKeysPainted)
                for (int k = 0; k < KeyBoxes.PausePlaces.Length; k++)
                {
                    var kp = KeyBoxes.PausePlaces[k];
                    var name = PauseKey(kp);
                    // An empty name gets a fixed 14 units instead of a measured width, so an
                    // unbound action still has a box.
                    float w = name.Length == 0 ? 14f : KeyPlaces.WidthUnits(kp, name, keys.Family);
                    if (!(w > 0f)) { PauseKeysPainted = false; break; }
                    if (pauseWidthSent[k] != w) { pauseWidthSent[k] = w; sink.SetNumber(pauseWidths[k], w); }
                }
            sbyte pf = (sbyte)(PauseKeysPainted ? 1 : 0);
            if (!pauseFlag.IsMissing && pauseFlagSent != pf) { pauseFlagSent = pf; sink.SetBoolean(pauseFlag, PauseKeysPainted); }

            var st = model.States(now);
            bool round = OnlineRound != null && OnlineRound();
            // Only this frame's st is changed here; model.States is asked again on the next frame.
            if (round) { st.Results = false; st.Paused = false; st.Controls = false; st.NewBest = false; st.Bailed = false; }
            if (OnlineWatching != null && OnlineWatching()) st.Hidden = true;
            float age = model.RunAge(now);
            // free is false during results. PLACE, PromptsWanted and every trigger except
            // FocusMoved depend on it.
            bool free = !st.Results;

            Flag(P.HudOn, !st.Hidden);
            Flag(P.BriefOn, st.Brief);
            // With no brief, PLACE shows at once outside results; with a brief, it waits for
            // PlaceAfterBrief.
            Flag(P.PlaceOn, free && (!model.HasBrief || age >= PlaceAfterBrief + model.BriefDelay));
            PromptsWanted = !round && free && !st.Paused && !st.Controls && model.HasBrief
                            && age >= PromptsFrom + model.BriefDelay && age < PromptsUntil + model.BriefDelay;
            Flag(P.PromptsOn, PromptsWanted && !GamePaintsPrompts);
            PromptsHidden = st.Hidden;
            Flag(P.TrickOn, st.Trick);
            // Gated on HasTrick so that the link and new-spot markers are off whenever no trick is
            // held.
            Flag(P.TrickLink, model.HasTrick && model.TrickLink);
            Flag(P.TrickNewSpot, model.HasTrick && model.TrickNewSpot);
            Flag(P.UnderWayOn, st.UnderWay);
            Flag(P.ComboOn, st.Combo);
            Flag(P.MultOn, st.Multiplier);
            Flag(P.LowTime, st.Low);
            Flag(P.TooFast, st.TooFast);
            Flag(P.StampOn, st.Stamp);
            Flag(P.LostOn, st.Loss);
            Flag(P.Bailed, st.Bailed);
            Flag(P.Paused, st.Paused);
            Flag(P.ControlsOn, st.Controls);
            Flag(P.StationOffered, st.Results && model.StationOffered);
            Flag(P.ResultsOn, st.Results);
            Flag(P.NewBest, st.NewBest);
            Flag(P.MainMenuOn, model.HasMainMenu);
            Text(P.Place, "GOLDEN LINE");
            Text(P.PlaceSub, StreetHudText.PlaceSmallNow);
            Text(P.Brief, StreetHudText.BriefNow);
            Text(P.Clock, model.Time.Value);
            SendScore(now);   // HUD total, eased
            Text(P.TrickName, model.TrickName.Value);
            Text(P.TrickSpot, model.TrickSpot.Value);
            Text(P.TrickPoints, model.TrickPoints.Value);
            Text(P.UnderWay, model.UnderWay.Value);
            // During a combo the live pot is sent, and after a bail or run end the end values are
            // sent. Otherwise the last sent pot stays, except that the first frame sends the live
            // values so the slot is never left unsent.
            if (st.Combo)
            {
                Text(P.Pending, model.Pending.Value);
                Text(P.Multiplier, model.Multiplier.Value);
            }
            else if (model.End != null)
            {
                // the bail / run-over state: the pot reads its end values
                Text(P.Pending, model.EndTotal.Value);
                Text(P.Multiplier, model.EndMultiplier.Value);
            }
            else if (sentText[(int)P.Pending] == null)
            {
                Text(P.Pending, model.Pending.Value);
                Text(P.Multiplier, model.Multiplier.Value);
            }
            Text(P.Chain, model.Chain.Value);
            if (st.Combo || float.IsNaN(sentNumber[(int)P.Grace])) Number(P.Grace, model.Grace.Value);  // sent at least once, then only during a combo
            Text(P.EndPoints, model.EndPoints.Value);
            Number(P.PushMax, model.PushMax);
            Number(P.PushCharged, model.PushCharges);
            Text(P.PushLimit, model.Under.Value);
            Text(P.Speed, model.Speed.Value);
            Text(P.BailWhy, model.BailReasonText.Value);
            Text(P.Headline, model.Headline.Value);
            SendResultScore(now);
            Text(P.ResultTime, model.ResultTime.Value);
            Text(P.ResultPar, model.Par.Value);
            Text(P.ResultBest, model.Best.Value);
            // The line is rebuilt only when RunLabel.Version changes. The place prefix is read at
            // that moment, so a place change without a new label keeps the old prefix, and an
            // empty label gives an empty line with no prefix.
            if (model.RunLabel.Version != runLabelVersion)
            {
                runLabelVersion = model.RunLabel.Version;
                string label = model.RunLabel.Value;
                resultLine = label.Length == 0 ? "" : ResultLinePrefixNow + label;
            }
            Text(P.ResultLine, resultLine);
            SendKeys();
            // MenuFocus is cast to int and then sent as a float number.
            Number(P.Focus, (int)model.MenuFocus);
            Number(P.LeftInset, leftInset);
            // The glow values are read from InterfaceGlow each frame. Colours reach the sink only
            // if it is also an IMenuSink, but they are cached either way.
            Number(P.GlowAmount, InterfaceGlow.Amount);
            Colour(P.Glow1, InterfaceGlow.Glow1);
            Colour(P.Glow2, InterfaceGlow.Glow2);
            Colour(P.Glow3, InterfaceGlow.Glow3);
            Colour(P.Glow4, InterfaceGlow.Glow4);

            // Triggers fire after every value for this frame is sent, so the sink sees the new
            // text when it plays them. Take runs before the free test, so events during results
            // advance the counter and are dropped rather than queued.
            if (model.TrickAdded.Take(ref seenTrick) > 0 && free) Fire(P.TrickAdded);
            if (model.PendingGrew.Take(ref seenGrew) > 0 && free) Fire(P.TotalGrew);
            if (model.MultiplierUp.Take(ref seenMult) > 0 && free) Fire(P.MultStepped);
            if (model.Banked.Take(ref seenBanked) > 0 && free) Fire(P.Banked);
            if (model.Lost.Take(ref seenLost) > 0 && free) Fire(P.Lost);
            if (model.PushUsed.Take(ref seenPush) > 0 && free) Fire(P.PushUsed);
            if (model.LowSecond.Take(ref seenSecond) > 0 && free) Fire(P.SecondTick);
            // FocusMoved is not gated on free, so menu focus moves still fire during results.
            if (model.FocusMoved.Take(ref seenFocus) > 0) Fire(P.FocusMoved);
        }

        // Sends the shown score only when its int changes; once it reaches the banked value
        // the text is Score verbatim.
        private void SendScore(float now)
        {
            // scoreSent starts at int.MinValue, so the first call always sends. At the banked
            // value the model's own Score string is sent instead of a freshly formatted number.
            int shown = model.ScoreShown(now);
            if (shown == scoreSent) return;
            scoreSent = shown;
            Text(P.Score, shown == model.BankedValue ? model.Score.Value : StreetHudText.Number(shown));
        }
        private int scoreSent = int.MinValue;

        private void SendResultScore(float now)
        {
            // Outside results, "0" is sent only if the slot was never sent; otherwise the last
            // result text is left in place.
            if (!model.InResults) { if (sentText[(int)P.ResultScore] == null) Text(P.ResultScore, "0"); return; }
            int target = (int)model.FinalScoreValue.Value;
            // Worked example: 0.62 s into results gives ease = (0.62 - 0.32) / 0.60 = 0.5, and 1 -
            // 0.5³ = 0.875, so a target of 1000 shows 875.
            float ease = (now - model.ResultsAt - ResultCountDelay) / ResultCountTime;
            // At or below 0 the count holds at 0 for the delay. At or past 1 it snaps to the exact
            // target, so rounding never leaves it short.
            int shown = ease <= 0f ? 0
                : ease >= 1f ? target
                : (int)Math.Round((double)target * (1f - Cube(1f - ease)));
            if (shown == resultSent) return;
            resultSent = shown;
            // The final step uses FinalScore's own string, and zero uses the literal "0" rather
            // than the number formatter.
            Text(P.ResultScore, shown == target ? model.FinalScore.Value : shown == 0 ? "0" : StreetHudText.Number(shown));
        }
        private static float Cube(float t) { return t * t * t; }

        private int resultSent = int.MinValue;

        // The CONTROLS sheet's two columns are rebuilt only when the key values change.
        private int keysVersion = -1;
        /// <summary>
        /// Rows of ControlKeys.Sheet are joined by '\n' into two columns built in the same order,
        /// so line i of the labels matches line i of the key names. The per-key texts are offered
        /// every frame, but Text drops the repeats.
        /// </summary>
        private void SendKeys()
        {
            if (keys.Values.Version != keysVersion)
            {
                keysVersion = keys.Values.Version;
                var actions = new System.Text.StringBuilder();
                var list = new System.Text.StringBuilder();
                for (int i = 0; i < ControlKeys.Sheet.Length; i++)
                {
                    var a = ControlKeys.Sheet[i];
                    if (i > 0) { actions.Append('\n'); list.Append('\n'); }
                    actions.Append(ControlKeys.RowOf(a).label);
                    list.Append(keys.Name(a).Value);
                }
                actionsLines = actions.ToString();
                keysLines = list.ToString();
            }
            Text(P.KeyPause, keys.Name(ControlAction.Pause).Value);
            Text(P.KeyRestart, keys.Name(ControlAction.Restart).Value);
            Text(P.KeyControls, keys.Name(ControlAction.Controls).Value);
            Text(P.KeyConfirm, keys.Name(ControlAction.Confirm).Value);
            Text(P.KeyCancel, keys.Name(ControlAction.Cancel).Value);
            Text(P.KeyHide, keys.Name(ControlAction.HideHud).Value);
            Text(P.KeyStation, keys.Name(ControlAction.Station).Value);
            Text(P.ControlsActions, actionsLines);
            Text(P.ControlsKeys, keysLines);
        }
        private string actionsLines = "", keysLines = "", resultLine = "";
        private int runLabelVersion = -1;

        /// <summary>
        /// null becomes "" before the compare, so null and "" count as the same value. The cache is
        /// updated even when the handle is Missing, because KeyText reads it back.
        /// </summary>
        private void Text(P p, string v)
        {
            int i = (int)p;
            if (v == null) v = "";  // null is sent as empty
            var was = sentText[i];
            if (was != null && (ReferenceEquals(was, v) || was.Equals(v))) return;
            sentText[i] = v;
            if (!handles[i].IsMissing) sink.SetString(handles[i], v);
        }
        /// <summary>
        /// NaN never equals itself, so a NaN value is sent again on every call.
        /// </summary>
        private void Number(P p, float v)
        {
            int i = (int)p;
            if (sentNumber[i] == v) return;
            sentNumber[i] = v;
            if (!handles[i].IsMissing) sink.SetNumber(handles[i], v);
        }
        /// <summary>
        /// sentColor is long so that its -1 sentinel lies outside the uint range.
        /// </summary>
        private void Colour(P p, uint v)
        {
            int i = (int)p;
            if (sentColor[i] == v) return;
            sentColor[i] = v;
            if (!handles[i].IsMissing && sink is IMenuSink m) m.SetColor(handles[i], v);
        }
        /// <summary>
        /// The flag is stored as -1, 0 or 1, so the first call for a slot always sends.
        /// </summary>
        private void Flag(P p, bool v)
        {
            int i = (int)p;
            sbyte now = (sbyte)(v ? 1 : 0);
            if (sentFlag[i] == now) return;
            sentFlag[i] = now;
            if (!handles[i].IsMissing) sink.SetBoolean(handles[i], v);
        }
        /// <summary>
        /// Fire has no dedup of its own; the seen counters in Frame decide how often it is called.
        /// </summary>
        private void Fire(P p) { if (!handles[(int)p].IsMissing) sink.Fire(handles[(int)p]); }

        private sbyte keysFlagSent = -1;  // last painted-keys state sent
        private readonly HudHandle[] keyWidths = new HudHandle[4];  // one per chip, Chips order
        private readonly float[] keyWidthSent = { float.NaN, float.NaN, float.NaN, float.NaN };
        private sbyte pauseFlagSent = -1;
        /// <summary>
        /// Indexed by position in KeyBoxes.PausePlaces, in step with pauseWidthSent.
        /// </summary>
        private readonly HudHandle[] pauseWidths = new HudHandle[4];
        private readonly float[] pauseWidthSent = { float.NaN, float.NaN, float.NaN, float.NaN };

        private readonly HudHandle[] handles = new HudHandle[(int)P.Count];
        private readonly string[] sentText = new string[(int)P.Count];
        private readonly float[] sentNumber = new float[(int)P.Count];
        private readonly sbyte[] sentFlag = new sbyte[(int)P.Count];   // -1 unset, 0 false, 1 true
        private readonly long[] sentColor = new long[(int)P.Count];

        /// <summary>
        /// Built once per type and indexed by P's ordinal; every new P member needs a matching Add
        /// in BuildTable.
        /// </summary>
        private static readonly (string Name, HudKind Kind)[] Table = BuildTable();

        /// <summary>
        /// Exposes the same slot names and kinds that the constructor resolves, in P order.
        /// </summary>
        public static IReadOnlyList<(string Name, HudKind Kind)> Names => Table;

        /// <summary>
        /// A P member with no Add here keeps a default entry, a null name with the default kind,
        /// which the constructor would still pass to Resolve.
        /// </summary>
        private static (string, HudKind)[] BuildTable()
        {
            var t = new (string, HudKind)[(int)P.Count];
            void Add(P p, string name, HudKind k) { t[(int)p] = (name, k); }

            Add(P.Place, "place", HudKind.String);
            Add(P.PlaceSub, "placeSub", HudKind.String);
            Add(P.Brief, "brief", HudKind.String);
            Add(P.Clock, "clock", HudKind.String);
            Add(P.Score, "score", HudKind.String);
            Add(P.TrickName, "trickName", HudKind.String);
            Add(P.TrickSpot, "trickSpot", HudKind.String);
            Add(P.TrickPoints, "trickPoints", HudKind.String);
            Add(P.UnderWay, "underWay", HudKind.String);
            Add(P.Pending, "pending", HudKind.String);
            Add(P.Multiplier, "multiplier", HudKind.String);
            Add(P.Chain, "chain", HudKind.String);
            Add(P.Grace, "grace", HudKind.Number);
            Add(P.EndPoints, "endPoints", HudKind.String);
            Add(P.PushMax, "pushMax", HudKind.Number);
            Add(P.PushCharged, "pushCharged", HudKind.Number);
            Add(P.PushLimit, "pushLimit", HudKind.String);
            Add(P.Speed, "speed", HudKind.String);
            Add(P.BailWhy, "bailWhy", HudKind.String);
            Add(P.Headline, "headline", HudKind.String);
            Add(P.ResultScore, "resultScore", HudKind.String);
            Add(P.ResultTime, "resultTime", HudKind.String);
            Add(P.ResultPar, "resultPar", HudKind.String);
            Add(P.ResultBest, "resultBest", HudKind.String);
            Add(P.ResultLine, "resultLine", HudKind.String);
            Add(P.KeyPause, "keyPause", HudKind.String);
            Add(P.KeyRestart, "keyRestart", HudKind.String);
            Add(P.KeyControls, "keyControls", HudKind.String);
            Add(P.KeyConfirm, "keyConfirm", HudKind.String);
            Add(P.KeyCancel, "keyCancel", HudKind.String);
            Add(P.KeyHide, "keyHide", HudKind.String);
            Add(P.KeyStation, "keyStation", HudKind.String);
            Add(P.Focus, "focus", HudKind.Number);
            Add(P.ControlsActions, "controlsActions", HudKind.String);
            Add(P.ControlsKeys, "controlsKeys", HudKind.String);
            Add(P.LeftInset, "leftInset", HudKind.Number);
            Add(P.GlowAmount, "glowAmount", HudKind.Number);
            Add(P.Glow1, "glow1", HudKind.Color);
            Add(P.Glow2, "glow2", HudKind.Color);
            Add(P.Glow3, "glow3", HudKind.Color);
            Add(P.Glow4, "glow4", HudKind.Color);
            Add(P.HudOn, "hudOn", HudKind.Boolean);
            Add(P.BriefOn, "briefOn", HudKind.Boolean);
            Add(P.PlaceOn, "placeOn", HudKind.Boolean);
            Add(P.PromptsOn, "promptsOn", HudKind.Boolean);
            Add(P.TrickOn, "trickOn", HudKind.Boolean);
            Add(P.TrickLink, "trickLink", HudKind.Boolean);
            Add(P.TrickNewSpot, "trickNewSpot", HudKind.Boolean);
            Add(P.UnderWayOn, "underWayOn", HudKind.Boolean);
            Add(P.ComboOn, "comboOn", HudKind.Boolean);
            Add(P.MultOn, "multOn", HudKind.Boolean);
            Add(P.LowTime, "lowTime", HudKind.Boolean);
            Add(P.TooFast, "tooFast", HudKind.Boolean);
            Add(P.StampOn, "stampOn", HudKind.Boolean);
            Add(P.LostOn, "lostOn", HudKind.Boolean);
            Add(P.Bailed, "bailed", HudKind.Boolean);
            Add(P.Paused, "paused", HudKind.Boolean);
            Add(P.ControlsOn, "controlsOn", HudKind.Boolean);
            Add(P.StationOffered, "stationOffered", HudKind.Boolean);
            Add(P.ResultsOn, "resultsOn", HudKind.Boolean);
            Add(P.NewBest, "newBest", HudKind.Boolean);
            Add(P.MainMenuOn, "mainMenuOn", HudKind.Boolean);
            Add(P.TrickAdded, "trickAdded", HudKind.Trigger);
            Add(P.TotalGrew, "totalGrew", HudKind.Trigger);
            Add(P.MultStepped, "multStepped", HudKind.Trigger);
            Add(P.Banked, "banked", HudKind.Trigger);
            Add(P.Lost, "lost", HudKind.Trigger);
            Add(P.PushUsed, "pushUsed", HudKind.Trigger);
            Add(P.SecondTick, "secondTick", HudKind.Trigger);
            Add(P.FocusMoved, "focusMoved", HudKind.Trigger);
            Add(P.RunBegan, "runBegan", HudKind.Trigger);

            return t;
        }

        // The ordinal of each entry is its index in Names.
        private enum P
        {
            /// <summary>
            /// Count must stay last, because it sizes Table and every per-slot cache array.
            /// </summary>
            Place, PlaceSub, Brief, Clock, Score, TrickName, TrickSpot, TrickPoints, UnderWay, Pending, Multiplier, Chain, Grace, EndPoints,
            PushMax, PushCharged, PushLimit, Speed, BailWhy, Headline,
            ResultScore, ResultTime, ResultPar, ResultBest, ResultLine, KeyPause, KeyRestart, KeyControls, KeyConfirm, KeyCancel, KeyHide, KeyStation, Focus, ControlsActions, ControlsKeys, LeftInset, GlowAmount, Glow1,
            Glow2, Glow3, Glow4,
            HudOn, BriefOn, PlaceOn, PromptsOn, TrickOn, TrickLink, TrickNewSpot, UnderWayOn, ComboOn, MultOn, LowTime, TooFast, StampOn, LostOn, Bailed, Paused, ControlsOn, StationOffered,
            ResultsOn, NewBest, MainMenuOn,
            TrickAdded, TotalGrew, MultStepped, Banked, Lost, PushUsed, SecondTick, FocusMoved, RunBegan, Count
        }

        public static StreetHudBinder Current { get; private set; }
    }
    /// <summary>
    /// Subscribes a StreetHudModel to one ComboScorer's trick, banked and lost events and forwards
    /// each event with the current run id and clock value; Bind replaces any previous scorer, and
    /// Unbind detaches it.
    /// </summary>
    public sealed class ScorerLink
    {
        private readonly StreetHudModel model;
        private readonly Func<int> runId;
        private readonly Func<float> clock;
        private readonly Action<TrickEvent, int> onTrick;
        private readonly Action<int> onBanked;
        private readonly Action<int> onLost;

        public ComboScorer Bound { get; private set; }

        public ScorerLink(StreetHudModel model, Func<int> runId, Func<float> clock)
        {
            this.model = model;
            this.runId = runId;
            this.clock = clock;
            // The handlers are stored once, so each -= in Unbind removes the exact delegate
            // instance that Bind added.
            onTrick = OnTrick;
            onBanked = OnBanked;
            onLost = OnLost;
        }

        public void Bind(ComboScorer scorer)
        {
            // Binding the same scorer again does nothing, and binding another detaches the old one
            // first. Passing null only unbinds.
            if (ReferenceEquals(scorer, Bound)) return;
            Unbind();
            if (scorer == null) return;
            Bound = scorer;
            scorer.TrickAdded += onTrick;
            scorer.PointsBanked += onBanked;
            scorer.PointsLost += onLost;
        }

        public void Unbind()
        {
            if (Bound == null) return;
            Bound.TrickAdded -= onTrick;
            Bound.PointsBanked -= onBanked;
            Bound.PointsLost -= onLost;
            Bound = null;
        }

        /// <summary>
        /// Bound's Multiplier and PendingTotal are read at the moment of the event; runId and clock
        /// are called per event, not cached.
        /// </summary>
        private void OnTrick(TrickEvent e, int points) { model.OnTrick(runId(), e, points, Bound.Multiplier, Bound.PendingTotal, clock()); }
        private void OnBanked(int points) { model.OnBanked(runId(), points, clock()); }
        private void OnLost(int points) { model.OnLost(runId(), points, clock()); }
    }
}
