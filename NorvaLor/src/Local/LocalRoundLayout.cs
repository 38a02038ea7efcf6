/*
 * Builds a flat list of panel blocks and labels for the two-player local round screen. Build turns
 * each player's normalised viewport from LocalRules into a top-left pixel rectangle. It adds a
 * player badge and the chips for that player's state, then, once the round is complete, a centred
 * street title, the result plate and two control hints. Each label is added straight after its
 * backing block and stores that block's index in On, so a block must always be added before its
 * label.
 */
using UnityEngine;
using NorvaLor.Online;

namespace NorvaLor.Local {
	// Screen space rider windows with their badges, bails and result.
	public static class LocalRoundLayout {
		public static Rect RiderArea(Rect viewport) {
			return new Rect(
				viewport.x + viewport.width * 0.1f,
				viewport.y + viewport.height * 0.32f,
				viewport.width * 0.8f,
				viewport.height * 0.45f);
		}

		// The result hints show the glyphs of the given control family.
		public static PanelList Build(Vector2 size, LocalOutcome[] players, bool complete, string result, ControlFamily family, IPanelMeasure font, bool sharedPause = false, string streetTitle = null) {
			PanelList list = new PanelList { State = "local-round" };
			if (font == null) return list;
			// The base scale follows window height against 982 pixels: a 491 pixel window gives
			// 0.5, which is clamped up to 0.65, and a 1964 pixel window gives the maximum of 2.
			float scale = Mathf.Clamp(size.y / 982f, 0.65f, 2f);
			for (int p = 0; p < 2; p++) {
				Rect half = LocalRules.Viewport(p, size.x / size.y);
				// Viewport rectangles count upward from the bottom, so the top edge is 1 minus
				// yMax. In portrait, player 0 has y 0.5 and height 0.5, so yMax is 1 and the
				// window starts at pixel y 0, the top.
				Rect y = new Rect(half.x * size.x, (1f - half.yMax) * size.y, half.width * size.x, half.height * size.y);
				// Chip sizes also shrink when this window is narrower than 756 pixels, so a narrow
				// split does not overflow.
				float s = Mathf.Min(scale, y.width / 756f);
				float left = y.x + y.width * 0.08f;
				int badgePx = Mathf.RoundToInt(Mathf.Clamp(y.height * 0.025f, 18f, 26f));
				Vector3 badgeText = font.Measure("PLAYER " + (p + 1), badgePx);
				Plate(list, LocalMenuLayout.PlayerBadge(y, badgeText.x, badgeText.y + badgeText.z), "PLAYER " + (p + 1), badgePx, Ink, Paper, font);

				LocalOutcome o = players[p];
				// A shared pause hides all per-player state and score chips; the badges are still
				// drawn.
				if (!sharedPause) {
					if (!complete && o.End == LocalEnd.Paused) {
						Chip(list, new Vector2(left, y.y + y.height * 0.19f), "PAUSED", Mathf.RoundToInt(34 * s), Tape, Ink, font);
						Chip(list, new Vector2(left, y.y + y.height * 0.255f), "CONFIRM TO RESUME", Mathf.RoundToInt(18 * s), Ink, Paper, font);
					}
					else if (!complete && o.End == LocalEnd.Bailed) {
						Chip(list, new Vector2(left, y.y + y.height * 0.19f), "BAILED", Mathf.RoundToInt(38 * s), Tape, Ink, font);
						string reason = StreetHudText.BailReasonText(o.Reason);
						FitChip(list, new Vector2(left, y.y + y.height * 0.255f), reason, Mathf.RoundToInt(16 * s), y.width * 0.84f, font);
						Chip(list, new Vector2(left, y.y + y.height * 0.81f), o.Status, Mathf.RoundToInt(21 * s), Ink, Paper, font);
						// 2 - p names the other rider: player 0 waits for player 2, and player 1
						// waits for player 1.
						Chip(list, new Vector2(left, y.y + y.height * 0.855f), "WAITING FOR PLAYER " + (2 - p), Mathf.RoundToInt(18 * s), Ink, Paper, font);
					}
					else if (!complete && o.End != LocalEnd.None) {
						Chip(list, new Vector2(left, y.y + y.height * 0.81f), o.Status, Mathf.RoundToInt(21 * s), Ink, Paper, font);
					}

					if (complete) {
						Chip(list, new Vector2(left, y.y + y.height * 0.81f), o.Status, Mathf.RoundToInt(23 * s), Ink, Paper, font);
						Chip(list, new Vector2(left, y.y + y.height * 0.86f), "SCORE  " + StreetHudText.Number(o.Score), Mathf.RoundToInt(27 * s), Ink, Paper, font);
						Chip(list, new Vector2(y.x + y.width * 0.53f, y.y + y.height * 0.86f), "TIME  " + StreetHudText.Clock(o.Time), Mathf.RoundToInt(24 * s), Ink, Paper, font);
					}
				}
			}

			if (complete) {
				if (!string.IsNullOrEmpty(streetTitle)) {
					int titlePx = Mathf.RoundToInt(19 * scale);
					Vector3 titleText = font.Measure(streetTitle, titlePx);
					// The 26 pixels are the chip's horizontal padding, so the whole chip is
					// centred, not just its text.
					Chip(list, new Vector2((size.x - titleText.x - 26f) / 2f, size.y * 0.055f), streetTitle, titlePx, Ink, Paper, font);
				}
				int phrase = Mathf.RoundToInt(46 * scale);
				Vector3 text = font.Measure(result, phrase);
				float resultY = size.y * 0.1f;
				// A portrait window sets the phrase smaller.
				if (size.x < size.y) { phrase = Mathf.RoundToInt(24 * scale); text = font.Measure(result, phrase); }
				// The plate is 40 scaled pixels wider than the phrase and is centred across the
				// full window.
				Rect box = new Rect((size.x - text.x - 40 * scale) / 2f, resultY, text.x + 40 * scale, text.y + text.z + 20 * scale);
				Plate(list, box, result, phrase, Tape, Ink, font);
				// A thin ink rule 2 scaled pixels high, set 3 scaled pixels below the plate's top
				// edge.
				list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = new Rect(box.x, box.y + 3 * scale, box.width, 2 * scale), Colour = Ink });

				// The two choices, confirm then cancel.
				ControlKeys key = new ControlKeys();
				key.SetFamily(family);
				int px = Mathf.RoundToInt(22 * scale);
				string advance = key.Name(ControlAction.Confirm).Value;
				string leave = key.Name(ControlAction.Cancel).Value;
				float w1 = HintWidth(advance, "RE-RUN", px, family, font);
				float w2 = HintWidth(leave, "MENU", px, family, font);
				// Both hints are centred as one group with a 24 scaled pixel gap between them.
				float start = (size.x - w1 - w2 - 24 * scale) / 2f;
				Hint(list, new Vector2(start, size.y * 0.945f), advance, "RE-RUN", px, family, font);
				Hint(list, new Vector2(start + w1 + 24 * scale, size.y * 0.945f), leave, "MENU", px, family, font);
			}
			return list;
		}

		/// <summary>
		/// This must total exactly the width Hint computes, or the centred pair drifts off centre;
		/// change the two together.
		/// </summary>
		static float HintWidth(string key, string action, int px, ControlFamily family, IPanelMeasure font) {
			ButtonIcon[] icon = ButtonIcons.Parse(key, family);
			return PanelIcons.Width(icon, PanelIcons.High(font.Cap(px)), px, font) + font.Measure(action, px).x + 30;
		}

		static void Hint(PanelList list, Vector2 at, string key, string action, int px, ControlFamily family, IPanelMeasure font) {
			ButtonIcon[] icon = ButtonIcons.Parse(key, family);
			float high = PanelIcons.High(font.Cap(px));
			float width = PanelIcons.Width(icon, high, px, font) + font.Measure(action, px).x + 30;
			// The box is centred vertically on at.y, with 5 pixels of margin above and below the
			// icon height.
			Rect box = new Rect(at.x, at.y - high / 2f - 5, width, high + 10);
			int block = list.Items.Count;
			list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = box, Colour = Ink });
			// The value Lay returns is used as the x where the action word begins, with a 10 pixel
			// gap after it.
			float next = PanelIcons.Lay(list, icon, at.x + 8, at.y, high, px, 1f, font, -1, block) + 10;
			Text(list, new Rect(next, box.y, width - (next - box.x), box.height), action, px, Paper, font, block);
		}

		// A phrase shrinks until it fits the given width with this chip's own padding.
		static void FitChip(PanelList list, Vector2 at, string text, int px, float max, IPanelMeasure font) {
			while (px > 8 && Mathf.Ceil(font.Measure(text, px).x) + 26 > max) px--;
			// The size stops shrinking at 8 px, so a very long reason can still be wider than max.
			// Example: with max 300, a text measuring 290 at 16 px gives 316, so it retries at 15.
			Chip(list, at, text, px, Ink, Paper, font);
		}

		static void Chip(PanelList list, Vector2 at, string text, int px, Color32 bg, Color32 fg, IPanelMeasure font) {
			Vector3 size = font.Measure(text, px);
			// 26 pixels of horizontal and 14 of vertical padding; Plate then insets the text 12
			// pixels from each side.
			Rect box = new Rect(at.x, at.y, Mathf.Ceil(size.x) + 26, size.y + size.z + 14);
			Plate(list, box, text, px, bg, fg, font);
		}

		// Plate then its word.
		static void Plate(PanelList list, Rect box, string text, int px, Color32 bg, Color32 fg, IPanelMeasure font) {
			// The index is taken before the add, so it points at this block.
			int block = list.Items.Count;
			list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = box, Colour = bg });
			Text(list, new Rect(box.x + 12, box.y, box.width - 24, box.height), text, px, fg, font, block);
		}

		static void Text(PanelList list, Rect box, string text, int px, Color32 fg, IPanelMeasure font, int on) {
			Vector3 size = font.Measure(text, px);
			// This centres the measured line on the box. With centre 50, y 20 and z 6, the
			// baseline is 57, and the ink runs from 37 to 63.
			float baseline = box.center.y + (size.y - size.z) / 2f;
			list.Items.Add(new PanelItem {
				Kind = PanelKind.Label, R = box, Text = text, Px = px, X = box.x, Baseline = baseline, Colour = fg, On = on,
				Ink = new Rect(box.x, baseline - size.y, size.x, size.y + size.z) });
		}

		/// <summary>
		/// Ink fills most plates, Paper is the text on ink, and Tape marks state chips and the
		/// result.
		/// </summary>
		static readonly Color32 Ink = new Color32(11, 11, 12, 255);
		static readonly Color32 Paper = new Color32(255, 255, 255, 255);
		static readonly Color32 Tape = new Color32(255, 229, 0, 255);
	}
}
