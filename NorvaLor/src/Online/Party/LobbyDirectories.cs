using System;
using System.Collections.Generic;

namespace NorvaLor.Online.Party
{
    /// <summary>
    /// Chooses the lobby directory for this run: a folder of small text
    /// files in a batchmode test process, so two instances beside each other
    /// can find each other with no network, or the game's registered service.
    /// </summary>
    public static class LobbyDirectories
    {
        /// <summary>The game run's own transport, registered at composition.</summary>
        public static Func<ILobbyDirectory> Unity;

        /// <summary>
        /// The directory for this run, or null when a build has none: the
        /// folder under the -lobbyDir argument in a batchmode process,
        /// otherwise the registered one.
        /// </summary>
        public static ILobbyDirectory Make()
        {
            string dir = OnlineSession.Arg(Environment.GetCommandLineArgs(), "-lobbyDir");
            // "-lobbyDir" counts only in batchmode; any other process ignores it.
            if (dir != null && UnityEngine.Application.isBatchMode)
                return new FolderLobbyDirectory(dir);
            // Null when nothing was registered, which MatchFinder reports as not in this build.
            return Unity != null ? Unity() : null;
        }

        /// <summary>
        /// The lobbies worth following, most riders first: enough free seats
        /// for the party, someone in it, at most eight places, and a valid
        /// join code.
        /// </summary>
        public static LobbyListing[] Pick(IEnumerable<LobbyListing> all, int seats)
        {
            List<LobbyListing> kept = new List<LobbyListing>();
            foreach (LobbyListing l in all)
                if (l.Free >= seats && l.Free >= 1 && l.Riders >= 1 && l.Riders + l.Free <= 8
                    && NorvaLor.Online.Match.MatchCodec.FollowTarget(l.Join))
                    kept.Add(l);
            // List.Sort is not stable, so lobbies with equal rider counts have no fixed order.
            kept.Sort(delegate (LobbyListing a, LobbyListing b) { return b.Riders.CompareTo(a.Riders); });
            return kept.ToArray();
        }
    }
}
