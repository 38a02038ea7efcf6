using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorvaLor.Online.Match.Net.Relay;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Core;
using UnityEngine;

namespace NorvaLor.Services
{
    /// <summary>
    /// the Unity account a player signs in with to keep a PlayerProfile across devices.
    /// </summary>
    public static class AccountSignIn
    {
        const string UnityProvider = "unity";

        public static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// signed in with a Unity account.
        /// an anonymous session with no Unity identity (such as one from before the account
        /// sign-in existed) reads false, so it offers the account again,
        /// and the next sign-in links the account to it.
        /// </summary>
        public static bool SignedIn => UnityServices.State == ServicesInitializationState.Initialized
            && AuthenticationService.Instance.IsSignedIn
            && HasUnity();

        /// <summary>
        /// a guest session without a Unity identity reports no id.
        /// </summary>
        public static string PlayerId => SignedIn ? AuthenticationService.Instance.PlayerId : null;

        /// <summary>
        /// the provider ids (“unity”, “google”, “facebook”…) tied to the current player —
        /// empty when there is no PlayerInfo to ask.
        /// </summary>
        public static List<string> Providers()
        {
            var all = new List<string>();
            if (UnityServices.State != ServicesInitializationState.Initialized
                || !AuthenticationService.Instance.IsSignedIn)
            {
                return all;
            }

            var identities = AuthenticationService.Instance.PlayerInfo?.Identities
                ?? new List<Identity>();
            foreach (var identity in identities)
            {
                // type ids are kept once each in the order first seen; empty ones are skipped.
                if (!string.IsNullOrEmpty(identity.TypeId) && !all.Contains(identity.TypeId))
                {
                    all.Add(identity.TypeId);
                }
            }

            return all;
        }

        /// <summary>
        /// the account's e-mail address, taken from the id-token claims;
        /// null when it cannot be read.
        /// </summary>
        public static string Email()
        {
            try
            {
                if (UnityServices.State != ServicesInitializationState.Initialized
                    || !SignedIn)
                {
                    return null;
                }

                var account = PlayerAccountService.Instance;
                if (account.IsSignedIn)
                {
                    // the e-mail comes only from the player-accounts session, so this is null when
                    // that session is not open even though SignedIn is true.
                    var mail = AccountEmail.Clean(account.IdTokenClaims?.Email);
                    if (mail != null)
                    {
                        return mail;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// the verifiable token the account API trusts — issued only to the player itself —
        /// null without a completed Unity sign-in.
        /// </summary>
        public static Task<string> Token() =>
            Task.FromResult(SignedIn ? AuthenticationService.Instance.AccessToken : null);

        /// <summary>
        /// sign in with a Unity account; a session already opened this way is reused.
        /// </summary>
        public static async Task SignInAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                await UnityServices.InitializeAsync();
            }

            var account = PlayerAccountService.Instance;
            if (!account.IsSignedIn)
            {
                // StartSignInAsync only opens the browser; the account counts as signed in once
                // the SignedIn event fires, which completes this task.
                var done = new TaskCompletionSource<bool>();
                void OnSignedIn() => done.TrySetResult(true);
                account.SignedIn += OnSignedIn;
                try
                {
                    await account.StartSignInAsync();
                    // if the browser flow does not finish within BrowserTimeout, the delay task
                    // wins and the sign-in fails with a TimeoutException.
                    if (await Task.WhenAny(done.Task, Task.Delay(BrowserTimeout)) != done.Task)
                    {
                        throw new TimeoutException("the browser sign-in was not finished");
                    }
                }
                finally
                {
                    // unsubscribing on every path keeps repeated or timed-out sign-ins from
                    // leaving handlers attached to the shared service.
                    account.SignedIn -= OnSignedIn;
                }
            }

            var auth = AuthenticationService.Instance;
            var accessToken = account.AccessToken;
            // three cases: a session without a Unity identity is linked, a session that already
            // has one is kept, and no session gets a fresh Unity sign-in.
            if (auth.IsSignedIn && !HasUnity())
            {
                // a session opened some other way (such as a guest's anonymous one):
                // linking keeps its place, so it can be reached on every device.
                var alreadyLinked = false;
                try
                {
                    await auth.LinkWithUnityAsync(accessToken);
                }
                catch (AuthenticationException exception)
                when (exception.ErrorCode == Unity.Services.Authentication.AuthenticationErrorCodes.AccountAlreadyLinked)
                {
                    // the account heads a player of its own: sign in as that one,
                    // the guest's progress stays where it is.
                    alreadyLinked = true;
                }

                if (alreadyLinked)
                {
                    Debug.Log("[Services] that account already has its own player: signing in as it (the guest's progress stays where it is)");
                    // false keeps the stored credentials, unlike SignOut below, which passes true
                    // and clears them.
                    auth.SignOut(false);
                    await auth.SignInWithUnityAsync(accessToken);
                }
            }
            else if (!auth.IsSignedIn)
            {
                await auth.SignInWithUnityAsync(accessToken);
            }

            try
            {
                // HasUnity, and with it SignedIn, reads PlayerInfo; a failure here is ignored, so
                // the sign-in still completes and SignedIn may read false until PlayerInfo is
                // filled.
                await auth.GetPlayerInfoAsync();
            }
            catch (Exception)
            {
            }

            // the relay asks through a delegate so it sees the current state on every call;
            // SignOut clears it.
            UnityRelayServices.SignedInByAccount = () => SignedIn;

            Debug.Log("[Services] signed in with a Unity account");
        }

        /// <summary>
        /// end the Unity session (the game session stays).
        /// </summary>
        public static void SignOut()
        {
            // cleared before the initialization check, so the relay forgets the account even when
            // the services never started.
            UnityRelayServices.SignedInByAccount = null;
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                return;
            }

            if (PlayerAccountService.Instance.IsSignedIn)
            {
                PlayerAccountService.Instance.SignOut();
            }

            if (AuthenticationService.Instance.IsSignedIn)
            {
                AuthenticationService.Instance.SignOut(true);
            }
        }

        public static bool HasAccount =>
            UnityServices.State == ServicesInitializationState.Initialized
            && AuthenticationService.Instance.IsSignedIn
            && HasUnity();

        static bool HasUnity()
        {
            var identities = AuthenticationService.Instance.PlayerInfo?.Identities
                ?? new List<Identity>();
            foreach (var identity in identities)
            {
                // exact, case-sensitive match on the provider id.
                if (identity.TypeId == UnityProvider)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
