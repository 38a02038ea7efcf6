/*
 * Saves a numbered PNG of the game window each time a text label for the online screen or match
 * state changes, and a small helper keeps the game running while unfocused. A scene-load hook
 * creates a persistent host only when a folder is given and the game is not in batch mode. Each
 * frame, Update rebuilds the label, schedules a shot 0.35 unscaled seconds after a change, and
 * runs one capture coroutine at a time.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using NorvaLor.Online.Match;

namespace NorvaLor.Online
{
	/// <summary>Keeps the game running while it is not the front window.
	/// Returns the old setting so it can be put back.</summary>
	public static class KeepRunning
	{
		public static bool Enter()
		{
			bool was = Application.runInBackground;
			Application.runInBackground = true;
			return was;
		}

		public static void Exit(bool was) => Application.runInBackground = was;
	}

	/// <summary>Saves a numbered PNG of the game window into the folder named by
	/// -onlineWindowShots, shortly after each change of the online screen or match state.
	/// Does nothing in batch mode.</summary>
	public sealed class OnlineWindowShots : MonoBehaviour
	{
		private string dir;
		private string last = "";
		private string dueName;
		/// <summary>
		/// A dueAt of -1 means no shot is pending; a new change before it falls due pushes it back
		/// and replaces dueName, so only the settled label is captured.
		/// </summary>
		private float dueAt = -1f;
		/// <summary>
		/// Numbers the files in order: the third shot gets "03", and past 99 the prefix grows to
		/// three digits.
		/// </summary>
		private int count;
		private bool busy;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void Boot()
		{
			string folder = OnlineSession.Arg(Environment.GetCommandLineArgs(),
				"-onlineWindowShots");
			if (folder == null || Application.isBatchMode) return;
			GameObject host = new GameObject("OnlineWindowShots");
			DontDestroyOnLoad(host);
			host.AddComponent<OnlineWindowShots>().dir = folder;
			Debug.Log("[Online] window shots into " + folder);
		}

		private void Update()
		{
			string now = Name();
			if (now != last)
			{
				last = now;
				dueName = now;
				dueAt = Time.unscaledTime + 0.35f;
			}
			// While busy, a due shot waits rather than being dropped, because dueAt stays set
			// until a coroutine starts.
			if (dueAt >= 0 && Time.unscaledTime >= dueAt && !busy)
			{
				dueAt = -1f;
				StartCoroutine(Shoot(dueName));
			}
		}

		private static string Name()
		{
			OnlineSession session = OnlineSession.Current;
			if (session == null || session.Flow == null || session.Match == null)
			{
				string screen = OnlinePanel.ScreenName();
				return screen == "none" ? "no-session" : screen;
			}
			RoundFlow flow = session.Flow;
			OnlineMatch match = session.Match;
			string name = flow.State.ToString();
			switch (flow.State)
			{
				case FlowState.Station:
					// For example, a relay host waiting alone with a join code, not ready and with
					// no notice, gets "Station-alone-code".
					name += (match.OtherPresent ? "-friend" : "-alone")
						+ (match.MyReady ? "-ready" : "")
						+ (match.OtherPresent && match.OtherReady ? "-hisready" : "")
						+ (flow.CanStart ? "-canstart" : "")
						+ (flow.Notice.Length > 0 ? "-notice" : "")
						+ (!match.OtherPresent && session.ViaRelay && session.Hosting
							? session.JoinCode.Length > 0 ? "-code" : "-signing-in" : "");
					break;
				case FlowState.Riding:
				case FlowState.Watching:
					name += flow.State == FlowState.Watching ? "-" + flow.Mine.ToString() : "";
					if (flow.PauseOpen) name += "-pause" + flow.PauseFocus;
					break;
				case FlowState.Table:
					name += flow.TableKeys ? "-keys" : "-nokeys";
					break;
				case FlowState.Chosen:
					name += "-" + flow.Choice;
					break;
			}
			return name;
		}

		private IEnumerator Shoot(string name)
		{
			busy = true;
			// Waiting for the end of the frame lets the capture hold the fully rendered frame.
			yield return new WaitForEndOfFrame();
			Texture2D shot = null;
			try
			{
				shot = ScreenCapture.CaptureScreenshotAsTexture();
				Directory.CreateDirectory(dir);
				// The counter rises before the write, so a failed write still uses up its number.
				string path = Path.Combine(dir, (++count).ToString("00") + "-" + name + ".png");
				File.WriteAllBytes(path, shot.EncodeToPNG());
				Debug.Log("[Online] window shot " + path + " (" + shot.width + " x "
					+ shot.height + ")");
			}
			catch (Exception error)
			{
				Debug.LogWarning("[Online] window shot " + name + " was not made: "
					+ error.Message);
			}
			finally
			{
				// Destroying the texture frees it after each shot, and clearing busy here lets
				// later shots run even after an error.
				if (shot != null) Destroy(shot);
				busy = false;
			}
		}
	}
}
