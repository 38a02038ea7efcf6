/*
 * Publishes this instance's lobby as a one-line text file in a shared folder, and reads the other
 * instances' files to find lobbies. List stores the join code, rider count and free seats and
 * writes the file at once. While listed, Tick rewrites it every BeatS seconds, so its wall-clock
 * stamp stays younger than StaleS. Unlist deletes it. Find skips this instance's own file, drops
 * files that are malformed or stale, and hands the rest to LobbyDirectories.Pick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace NorvaLor.Online.Party
{
    /// <summary>
    /// Two game instances beside each other find one another through a
    /// folder where each writes its own <c>.lobby</c> file. A file not
    /// refreshed for a while is stale and ignored.
    /// </summary>
    public sealed class FolderLobbyDirectory : ILobbyDirectory
    {
        /// <summary>How often this instance says it is still there.</summary>
        public const float BeatS = 2f;
        /// <summary>How long without a beat before a lobby is nobody's.</summary>
        public const float StaleS = 10f;

        readonly string dir;
        /// <summary>
        /// A fresh GUID for each directory object names this instance's file and lets Find skip it.
        /// The "N" format has no hyphens.
        /// </summary>
        readonly string id = Guid.NewGuid().ToString("N");
        string join = "";
        int riders;
        int free;
        /// <summary>
        /// Starting far in the past makes the first Tick after List write at once, since any now of
        /// at least -98 clears BeatS.
        /// </summary>
        float lastBeat = -100f;

        public bool Listed { get; private set; }

        public FolderLobbyDirectory(string dir)
        {
            this.dir = dir;
            Directory.CreateDirectory(dir);
        }

        string Mine
        {
            get { return Path.Combine(dir, id + ".lobby"); }
        }

        /// <summary>Wall-clock milliseconds, comparable between instances.</summary>
        static long NowMs
        {
            get
            {
                return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        public Task<LobbyListing[]> Find(int seats)
        {
            List<LobbyListing> kept = new List<LobbyListing>();
            foreach (string path in Directory.GetFiles(dir, "*.lobby"))
            {
                if (Path.GetFileNameWithoutExtension(path) == id)
                    continue;
                // Any read or parse failure skips only that file, for example one deleted or
                // half-written between listing the folder and reading it.
                try
                {
                    // The expected text is "join riders free stampMs", separated by single spaces.
                    // Any other field count is skipped.
                    string[] f = File.ReadAllText(path).Trim()
                        .Split(new[] { ' ' });
                    if (f.Length != 4)
                        continue;
                    long at = long.Parse(f[3], CultureInfo.InvariantCulture);
                    // StaleS 10 gives 10000 ms, so a stamp 12000 ms old is dropped. A stamp ahead
                    // of this clock has a negative age and is kept.
                    if (NowMs - at > (long)(StaleS * 1000f))
                        continue;
                    kept.Add(new LobbyListing
                    {
                        Join = f[0],
                        Riders = int.Parse(f[1], CultureInfo.InvariantCulture),
                        Free = int.Parse(f[2], CultureInfo.InvariantCulture),
                    });
                }
                catch (Exception) { }
            }
            return Task.FromResult(LobbyDirectories.Pick(kept, seats));
        }

        public Task List(string join, int riders, int free)
        {
            this.join = join;
            this.riders = riders;
            this.free = free;
            Listed = true;
            // The write here is not guarded, so an I/O failure is thrown to the caller of List,
            // whereas Tick swallows it.
            Write();
            return Task.CompletedTask;
        }

        void Write()
        {
            // The text goes to a side file ending in .tmp first and is then copied over the lobby
            // file. Find's "*.lobby" search does not list the side file.
            string tmp = Mine + ".tmp";
            File.WriteAllText(tmp, join + " "
                + riders.ToString(CultureInfo.InvariantCulture) + " "
                + free.ToString(CultureInfo.InvariantCulture) + " "
                + NowMs.ToString(CultureInfo.InvariantCulture));
            File.Copy(tmp, Mine, true);
            File.Delete(tmp);
        }

        public Task Unlist()
        {
            // Listed is cleared before the delete, so Tick stops rewriting the file even if the
            // delete fails.
            Listed = false;
            try
            {
                if (File.Exists(Mine))
                    File.Delete(Mine);
            }
            catch (Exception) { }
            return Task.CompletedTask;
        }

        /// <summary>Keeps the listed lobby fresh while it waits.</summary>
        public void Tick(float now)
        {
            // now is the caller's clock in seconds and only paces the beats; the stamp inside the
            // file comes from NowMs.
            if (!Listed || now - lastBeat < BeatS)
                return;
            lastBeat = now;
            try { Write(); } catch (Exception) { }
        }
    }
}
