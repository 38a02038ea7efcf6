using System;
using NorvaLor.Online.Party;
using UnityEngine;

namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// Creates relay transports backed by Unity Gaming Services and the Unity Transport link.
    /// </summary>
    public static class RelayBackend
    {
        // One services instance per process, shared by every transport created here.
        static UnityRelayServices services;

        /// <summary>
        /// Creates a transport; without settings, the profile may come from the command line.
        /// </summary>
        public static RelayTransport NewTransport(RelaySettings settings = null)
        {
            // One services instance is created on first use and shared by every transport made
            // afterwards.
            if (services == null) services = new UnityRelayServices();
            var s = (settings ?? new RelaySettings()).Copy();
            // Only when no settings are passed can the command line choose the profile. An
            // explicit Profile, like the probe's, is kept as given.
            if (settings == null) s.Profile = ProfileFromCommandLine(s.Profile);
            return new RelayTransport(services, () => new UtpRelayLink(), s);
        }

        /// <summary>
        /// A valid `-relayProfile NAME` on the command line selects that profile;
        /// anything else uses the fallback.
        /// </summary>
        public static string ProfileFromCommandLine(string fallback = "default")
        {
            string[] argv = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(argv, "-relayProfile");
            // Only the first -relayProfile counts. The flag as the last argument, or followed by
            // an invalid name, falls back.
            if (i >= 0 && i + 1 < argv.Length && RelaySettings.ValidProfile(argv[i + 1])) return argv[i + 1];
            return fallback;
        }
    }

    /// <summary>
    /// Hands the online session the relay transport maker, the lobby directory and a way
    /// to read the signed-in player's id.
    /// </summary>
    internal static class RelayInGame
    {
        /// <summary>
        /// Runs before the first scene loads, so the hooks are set before any scene script reaches
        /// OnlineSession.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Each call makes a new transport, but all of them share the one services instance.
            OnlineSession.RelayMaker = settings => RelayBackend.NewTransport(settings);
            LobbyDirectories.Unity = () => new UnityLobbyDirectory();
            // Empty until the services are initialized and a player is signed in.
            OnlineSession.UnityPlayerId = () =>
                Unity.Services.Core.UnityServices.State
                   != Unity.Services.Core.ServicesInitializationState.Initialized ? "" :
                Unity.Services.Authentication.AuthenticationService.Instance is var a && a.IsSignedIn ? a.PlayerId ?? "" : "";
        }
    }
}
