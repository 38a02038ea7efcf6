using System;
using System.IO;
using UnityEngine;

namespace NorvaLor.Local {
	// One finished round, one file per street, named by a closed character set so no value in it can reach the filesystem as a separator.
	[Serializable]
	public sealed class LocalRoundReceipt {
		public string street;
		public string title;
		public int winner;
		public Rider[] riders;

		public LocalRoundReceipt(string street, string title, int winner, LocalOutcome one, LocalOutcome two) {
			this.street = street; this.title = title; this.winner = winner;
			// Always two riders, in argument order.
			riders = new Rider[2] { new Rider(one), new Rider(two) };
		}

		// Lower case letters, digits and the hyphen only.
		public static string PathFor(string savePath, string street) {
			// An empty or null id is rejected, like any character outside the set.
			if (string.IsNullOrEmpty(street)) throw new ArgumentException("A street id is required");
			foreach (char c in street) {
				if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) throw new ArgumentException("A street id contains only lower case letters, digits and hyphens");
			}
			// The file sits beside the save file. Street "a-1" gives local-round-a-1.json.
			return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(savePath)), "local-round-" + street + ".json");
		}

		public void Write(string savePath) {
			string final = PathFor(savePath, street);
			// The temporary file shares the directory, so Replace or Move stays within one volume.
			string partial = final + ".tmp";
			Directory.CreateDirectory(Path.GetDirectoryName(final));
			File.WriteAllText(partial, JsonUtility.ToJson(this, true));
			// Replace on an existing file rather than deleting it first, so an interrupted write still leaves a whole receipt and never an empty one.
			if (File.Exists(final)) File.Replace(partial, final, null);
			else File.Move(partial, final);
		}

		[Serializable]
		public sealed class Rider {
			public int player;
			public int score;
			public float seconds;
			public string outcome;
			public string reason;

			public Rider(LocalOutcome p) {
				player = p.Player; score = p.Score; seconds = p.Time; outcome = p.Status; reason = p.Reason.ToString();
			}
		}
	}
}
