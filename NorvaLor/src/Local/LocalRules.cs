using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor.Local {
	// The pure decisions of the shared local round.
	public static class LocalRules {
		// Landscape splits left and right, portrait splits top and bottom with the first player on top.
		public static Rect Viewport(int player, float aspect) {
			// An aspect of exactly 1 counts as landscape. Viewport y counts from the bottom, so
			// 0.5 is the top half.
			return aspect >= 1f ? new Rect(player * 0.5f, 0f, 0.5f, 1f) : new Rect(0f, player == 0 ? 0.5f : 0f, 1f, 0.5f);
		}

		// A batch run uses the capture size when it has one; an empty size keeps the previous one.
		public static Vector2Int PictureSize(Vector2Int window, bool batch, Vector2Int capture, Vector2Int previous) {
			// A capture size is used only when both sides are positive.
			Vector2Int size = batch && capture.x > 0 && capture.y > 0 ? capture : window;
			return size.x > 0 && size.y > 0 ? size : previous;
		}

		// Two gamepads take both players; with one gamepad the keyboard is player one and the gamepad player two; otherwise only player one gets the keyboard.
		public static InputDevice Device(int player) {
			Gamepad one = null, two = null;
			// The first two usable gamepads in Gamepad.all order are taken.
			foreach (Gamepad gamepad in Gamepad.all) {
				if (!Usable(gamepad)) continue;
				if (one == null) one = gamepad;
				else { two = gamepad; break; }
			}
			Keyboard keyboard = Usable(Keyboard.current) ? Keyboard.current : null;
			if (two != null) return player == 0 ? one : two;
			if (one != null) return player == 0 ? keyboard : one;
			// With no gamepad, player two gets null.
			return player == 0 ? keyboard : null;
		}

		// A batch run accepts only devices that are not native.
		public static bool Usable(InputDevice device) {
			return device != null && device.added && device.enabled && (!Application.isBatchMode || !device.native);
		}

		public static int Winner(bool finish1, int score1, float seconds1, bool finish2, int score2, float seconds2) {
			// Returns 1 or 2 for the winner and 0 for a draw. A finisher beats a non-finisher, and
			// two non-finishers draw.
			if (finish1 != finish2) return finish1 ? 1 : 2;
			if (!finish1) return 0;
			if (score1 != score2) return score1 > score2 ? 1 : 2;
			// With equal scores, times less than 0.02 s apart draw: 61.00 against 61.015 gives 0.
			return Mathf.Abs(seconds1 - seconds2) < 0.02f ? 0 : (seconds1 < seconds2 ? 1 : 2);
		}
	}
}
