using System;
using UnityEngine;
using NorvaLor.Online.Match;

namespace NorvaLor.Online.Party
{
    /// <summary>
    /// Holds the party target the game was asked to open: an invite link on
    /// launch or while running, or a lobby that find match follows to. The
    /// menu takes it once.
    /// </summary>
    public static class PartyInbox
    {
        /// <summary>True while a party target waits for the menu.</summary>
        public static bool Waiting { get { return pending.Length > 0; } }

        /// <summary>
        /// Empty means nothing waits; a later offer replaces an earlier one.
        /// </summary>
        static string pending = "";

        static bool hooked;

        /// <summary>
        /// Runs after the first scene loads: a fresh launch's invitation
        /// arrives on the command line or as Application.absoluteURL, a
        /// running game's through the deep link hook.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // The flag keeps a second Boot from adding the deep link handler twice.
            if (!hooked)
            {
                Application.deepLinkActivated += Offer;
                hooked = true;
            }
            string arg = OnlineSession.Arg(Environment.GetCommandLineArgs(), "-deepLink");
            // A "-deepLink" argument wins over Application.absoluteURL.
            if (arg != null)
            {
                Offer(arg);
                return;
            }
            if (!string.IsNullOrEmpty(Application.absoluteURL))
                Offer(Application.absoluteURL);
        }

        /// <summary>
        /// Receives one invitation: into the queue, or nowhere when it is
        /// not one worth opening.
        /// </summary>
        public static void Offer(string url)
        {
            // The loopback form is accepted only in batchmode.
            if (InviteLink.TryParse(url, Application.isBatchMode, out string target))
            {
                pending = target;
                Debug.Log("[Online] FACT invite link: in ("
                    + (target.Contains(":") ? "this Mac's address, a test" : "a join code")
                    + "), waiting for the menu");
            }
            else
            {
                // Only the length is logged, never the link itself.
                Debug.Log("[Online] an invite link was refused: " + (url?.Length ?? 0)
                    + " characters, not keeper://join/CODE (not logged)");
            }
        }

        /// <summary>
        /// A lobby code that find match follows to; it waits behind the same
        /// screen an invite link does.
        /// </summary>
        public static void OfferTarget(string target)
        {
            // An address form, one with a colon, is refused outside batchmode.
            if (!MatchCodec.FollowTarget(target)
                || (target.Contains(":") && !Application.isBatchMode))
            {
                Debug.Log("[Online] a lobby to follow was refused (not a join code)");
                return;
            }
            pending = target;
            Debug.Log("[Online] FACT find match: following to a lobby ("
                + (target.Contains(":") ? "this Mac's address, a test" : "a join code") + ")");
        }

        /// <summary>
        /// Reads the queued party target once and clears it.
        /// </summary>
        public static string Take()
        {
            // Empty when nothing waits; a second Take also returns empty.
            string target = pending;
            pending = "";
            return target;
        }
    }
}
