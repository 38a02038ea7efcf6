using System;
using System.Collections.Generic;
using NorvaLor.Career;
using NorvaLor.Look;
using NorvaLor.Online;
using NorvaLor.Online.Match;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The Career page (BASE_PURPOSE §5): your spots, and — from round two — IP
    /// offers to glove them on your term. It parks BEFORE the street on the first
    /// visit; signing is a choice, never a requirement (§11–§13).
    ///
    /// Like the Community READ/BUILD page it does not draw its own type: its words
    /// go into the ONE panel's layout (Online/ by-hand), so they share the same
    /// masters, the same blur-behind and the same maze as the block that came before.
    /// </summary>
    [DefaultExecutionOrder(12)]
    public sealed class CareerScreen : MonoBehaviour
    {
        public GameFlow Flow;
        public readonly CareerValues Values = new CareerValues();
        private int builtVersion = -1;
        private int seenSign;
        private List<SponsorData> offer = new List<SponsorData>();
        private DateTime builtAt;

        /// <summary>
        /// The results page (BASE_PURPOSE §6 / §11): when a run ends, its bill — the
        /// Bank, the balance, every drawn spot, and the offers — becomes the block the
        /// panel shows in place of the score eyebrow, with the prompts and the waiting
        /// minute reading the SAME live keys. Held from the end of the
        /// run to the moment the next one's clock starts.
        /// </summary>
        public readonly CareerValues Results = new CareerValues();
        private int resultsRun = -1;

        public bool ShowingResults
        {
            get
            {
                var run = RunManager.Instance;
                // Requires LastCareerRun to match the current RunId, so a bill left from an
                // earlier run is never shown for this one.
                return Flow != null && run != null && !run.Held && run.Mode == RunMode.Results
                    && Flow.LastCareer != null && Flow.LastCareerRun == run.RunId;
            }
        }

        /// <summary>
        /// Held on the page — the Main Street panel stands down, the way the
        /// community page's can.
        /// </summary>
        public bool Showing
        {
            get
            {
                var run = RunManager.Instance;
                return Flow != null && Flow.Model != null && Flow.Model.Route == MenuRoute.Career && run != null && run.Held;
            }
        }

        public int SpotRows => CareerBook.Gough.Spots.Count;
        public int OfferRows => offer.Count;

        /// <summary>
        /// Paired with OnDisable, so a disabled screen never draws onto captured stills.
        /// </summary>
        private void OnEnable() { OffscreenCapture.OverlayTop += DrawOnStill; }
        private void OnDisable() { OffscreenCapture.OverlayTop -= DrawOnStill; }

        /// <summary>(Re)reads the file. The page's creeping words use it each frame;
        /// it is rare. `offer` is only read where the game is on (round two).</summary>
        public void Refresh()
        {
            var model = Flow.Model;
            Values.Clear();
            CareerSponsors sponsor = CareerSwitch.RoundTwo ? CareerSponsors.Game : null;
            builtAt = DateTime.Now;                               // the broker's waiting count moves with the day
            CareerView.Page(model.Save, CareerBook.Gough, sponsor, builtAt, Values);
            // Outside round two the offer list is empty, so OfferRows is 0 and Sign finds nothing
            // to sign.
            offer = sponsor != null ? sponsor.Offer(model.Save) : new List<SponsorData>();
            // With focus on an offer row, the card keeps showing the last spot.
            CareerView.SpotCard(model.Save, CareerBook.Gough, Math.Min(model.CareerFocus, SpotRows - 1), Values);
            builtVersion = model.Version;
        }

        private void Update()
        {
            if (Flow == null || Flow.Model == null) { return; }
            var model = Flow.Model;

            // The page is written back here — the same frame the writer ran and the
            // same frame the panel lays it out. A signing lands whatever the route
            // is, refusals too (BASE_PURPOSE §11–§13).
            if (model.CareerSign.Take(ref seenSign) > 0) { Sign(model.CareerFocus - SpotRows); }

            if (model.Route != MenuRoute.Career) { return; }
            // Rebuilds when the model's version changes, and at least once a minute even without
            // one, because the broker's waiting count is worked out from builtAt. For example, a
            // page built at 10:00:30 is rebuilt on the first frame at or after 10:01:30.
            if (model.Version != builtVersion || (DateTime.Now - builtAt).TotalMinutes >= 1.0)
            {
                Refresh();
                // The model's row counts must follow every rebuild, or focus could point past the
                // new list.
                model.SetCareerRows(SpotRows, OfferRows);
            }
        }

        /// <summary>
        /// SIGN · THIS SPOT (BASE_PURPOSE §12/§13): a driver's offer
        /// milestone, your term, on yourself. The broker's commission is his own —
        /// from the announce room. A refusal names itself; the page is where it shows.
        /// </summary>
        private void Sign(int i)
        {
            // The focus index runs over spots first and then offers, so the caller passes focus
            // minus SpotRows. With 3 spots, focus 4 signs offer 1, and any focus on a spot row
            // gives a negative index and does nothing. RoundTwo is checked again because offer
            // keeps whatever the last Refresh built.
            if (i < 0 || i >= offer.Count || !CareerSwitch.RoundTwo) { return; }
            var s = offer[i];
            if (!CareerSponsors.Game.Sign(Flow.Model.Save, s.id))
            {
                Flow.Model.Refused.Raise();                       // the close from a refusal (BASE_PURPOSE §11)
                return;
            }
            Debug.Log($"[Career] signed with {s.name}");
            Flow.Model.KeepCareer();
            Refresh();
            // Signing can change the offers, so the row counts are reset right after the rebuild.
            Flow.Model.SetCareerRows(SpotRows, OfferRows);
        }

        public PanelList Layout(Vector2 size)
        {
            var model = Flow.Model;
            var f = Flow.Keys.Family;
            // The SIGN prompt is listed only when focus is past the spot rows, matching the rows
            // Sign accepts.
            bool offersRow = model.CareerFocus >= SpotRows;
            var tokens = new List<string> { FlowKeys.Word(FlowKey.Down, f) };
            var labels = new List<string> { "MOVE" };
            if (offersRow) { tokens.Add(FlowKeys.Word(FlowKey.Confirm, f)); labels.Add("SIGN"); }
            tokens.Add(FlowKeys.Word(FlowKey.Back, f));
            labels.Add("BACK");
            return CareerPage.Build(size, Values, model.CareerFocus, offer.Count, tokens.ToArray(), labels.ToArray(), f, PanelFont.Get());
        }

        /// <summary>
        /// The backer's page for a run: the bill, the balance, every
        /// drawn spot, the offers. It lays out when the run ENDS; `finalScore` is the
        /// one word the page has no other way to know. One layout serves the still
        /// and the live panel; `measured`'s box is where the painted prompts sit.
        /// </summary>
        public PanelList ResultsLayout(Vector2 size)
        {
            // resultsRun starts at -1, so the first results layout builds the bill. Later frames
            // reuse Results until LastCareerRun changes.
            if (resultsRun != Flow.LastCareerRun)                 // once per run — the values, not the frame
            {
                resultsRun = Flow.LastCareerRun;
                Results.Clear();
                CareerView.Results(Flow.LastCareer, CareerBook.Gough, CareerView.ItemName, Results);
            }
            return CareerPage.ResultsList(size, Results, HudSize, PanelFont.Get(), ResultsHold(false));
        }

        /// <summary>
        /// The HUD the PLAYER chose — the same number the street's bin-glove reads.
        /// The page and the thing it talks about are the one HUD.
        /// </summary>
        public static float HudSize => HudSettingsHook.GetSize != null ? HudSettingsHook.GetSize() : 120f;

        /// <summary>
        /// Where the hold's two lines sit on the panel: below the hold so their own
        /// text can't shift it, and below the prompt column wherever THOSE paint —
        /// beside a small bin, in the title's air on a big one — so the bill's own
        /// prompts never draw on the words they belong to. The HELD
        /// measurement reads where the prompts REALLY are; the still (no box) keeps
        /// the hold's own defaults.
        /// </summary>
        public CareerPage.ResultsHold ResultsHold(bool measured)
        {
            var run = RunManager.Instance;
            // With no run, the hold is made for a score of 0.
            var hold = CareerPage.ResultsHold.For(run != null ? run.FinalScore : 0);
            var hud = StreetHudBinder.Current;
            if (measured && hud != null && hud.KeysPainted && hud.KeyBoxReader != null)
            {
                // Starts inverted, so if no prompt box shows, top stays above bottom and the hold
                // keeps its own defaults. Each box gets 8 units of room above and 6 below. A box
                // spanning 100 to 130 gives a top of 92 and a bottom of 136.
                float top = float.MaxValue, bottom = float.MinValue;
                foreach (var place in new[] { KeyPlace.Rerun, KeyPlace.Menu, KeyPlace.Down })
                {
                    var box = KeyBoxes.Read(hud.KeyBoxReader, place);
                    if (!box.Shows) { continue; }
                    top = Mathf.Min(top, box.Units.yMin - 8f);
                    bottom = Mathf.Max(bottom, box.Units.yMax + 6f);
                }
                if (top < bottom) { hold.PromptsTop = top; hold.PromptsBottom = bottom; }
            }
            return hold;
        }

        /// <summary>
        /// The bill, over a bin's own still — the no-still-no-card rule, and the
        /// one frame a FRESH still exists: the world's key still registers on the
        /// frame AFTER the hold's own write, and a still caught before it would hold
        /// the run's spot prompts under the page. One glass pane over
        /// the picture; restart then lands through the Rain writer, which limits who
        /// writes what.
        /// </summary>
        private bool DrawOnStill(Texture2D still)
        {
            var size = new Vector2(still.width, still.height);
            // Showing needs a held run and ShowingResults needs one that is not held, so at most
            // one page draws.
            if (Showing) { return PanelPainter.OntoStill(still, Layout(size)); }
            if (ShowingResults) { return PanelPainter.OntoStill(still, ResultsLayout(size)); }
            return false;
        }

        private void OnGUI()
        {
            // OnGUI runs for layout and input events too, so painting only on Repaint draws the
            // panel once per frame.
            if (Event.current.type != EventType.Repaint) { return; }
            GUI.depth = -880;                                     // sits over the title flow (the operator's page)
            if (Showing) { PanelPainter.PaintGui(Layout(new Vector2(Screen.width, Screen.height))); }
            else if (ShowingResults) { PanelPainter.PaintGui(ResultsLayout(new Vector2(Screen.width, Screen.height))); }
        }
    }
}
