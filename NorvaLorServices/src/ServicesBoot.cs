/*
 * Runs once after the first scene load and, only when ServicesSwitch.Decide says on, builds a
 * persistent host holding an HTTP client for the keeper URL and a receipt outbox. It wires
 * ReceiptHook, the board cache and the AccountGate menu callbacks to them. Sign-in has two paths
 * that share static flags: a Discord login kept in KeeperSession and KeeperTokenStore, and Unity
 * Authentication as a guest or an account. The Discord token is preferred whenever the HTTP client
 * asks for one. When sign-in is required, Holds blocks play until either path is signed in and a
 * stored Unity session is restored in the background; otherwise a guest sign-in starts at once.
 * Update polls twice a second to retry restores, attach the receipt listener, push the current
 * course, flush the outbox and add the leaderboard entries.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Core;
using UnityEngine;
using NorvaLor.Contracts;
using NorvaLor.Menu;
using NorvaLor.Online.Match.Net.Relay;
using NorvaLor.Services.Boards;
using NorvaLor.Places;

namespace NorvaLor.Services
{
    /// <summary>
    /// Ties S03 into the game. It is on only when asked for
    /// (ServicesSwitch): off, the game runs as before. On, an earlier
    /// sign-in is restored or a guest signs in in the background, and
    /// when a run ends the receipt is handed in (ReceiptHook records it,
    /// the outbox sends it home).
    /// </summary>
    public sealed class ServicesBoot : MonoBehaviour
    {
        /// <summary>
        /// The single host component; Boot returns early while it is set, so a second call creates
        /// nothing.
        /// </summary>
        private static ServicesBoot instance;
        /// <summary>
        /// The guest sign-in in flight; Guest hands it back while unfinished, so callers that
        /// overlap share one GuestOnce.
        /// </summary>
        private static Task guest;
        /// <summary>
        /// True while an interactive Unity or Discord sign-in runs: it blocks a second one, makes
        /// GuestOnce stand aside, and takes priority in the menu words and in Holds.
        /// </summary>
        private static bool signingIn;
        /// <summary>
        /// Built with a null path in batch mode or in the editor (see Boot).
        /// </summary>
        private static KeeperTokenStore keeperStore;
        private static string keeperUrl;
        private ReceiptOutbox outbox;
        private HttpKeeperService http;
        /// <summary>
        /// The last email the server accepted; nextEmail is the earliest time for the next try
        /// after a failure.
        /// </summary>
        private string emailSent;
        private float nextEmail;
        /// <summary>
        /// PlayerPrefs flag, 1 after an account sign-in is confirmed and 0 after a sign-out or a
        /// rejected session; while unreachable it lets Holds allow play.
        /// </summary>
        private const string SignedOnceKey = "nk.account.signedonce";

        /// <summary>
        /// Set from the switch decision. restore shares one RestoreOnce among callers, restoring
        /// marks it as running, unreachable records that the last check got no answer, and
        /// nextRestore spaces out retries in Update.
        /// </summary>
        private static bool required;
        private static Task restore;
        private static bool restoring;
        private static bool unreachable;
        private float nextRestore;

        /// <summary>
        /// Read from the command line with "default" as fallback and passed to every UnityServices
        /// initialization in this class.
        /// </summary>
        private static string Profile { get { return RelayBackend.ProfileFromCommandLine("default"); } }

        /// <summary>
        /// Counts a Discord keeper session or an AccountSignIn sign-in; the menu words and Holds
        /// both rest on this.
        /// </summary>
        private static bool AnySignedIn { get { return KeeperSession.SignedIn || AccountSignIn.SignedIn; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (instance != null) return;
            ServicesSwitch.Decision go = ServicesSwitch.Decide(
                Environment.GetCommandLineArgs(), Application.isBatchMode, Application.isEditor);
            // Off: no host, no outbox, and ReceiptHook is left untouched.
            if (!go.On) { Debug.Log("[Services] off: " + go.Why); return; }
            Debug.Log("[Services] on (" + go.Why + "): " + go.Url);

            GameObject host = new GameObject("Services (S03)");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<ServicesBoot>();
            // The token callback is Token below, so every request first tries Discord, then Unity;
            // the provider tells the server "unity" only for an account sign-in.
            instance.http = new HttpKeeperService(
                "keeper", go.Url,
                () => Token(),
                null);
            instance.http.Provider = () => AccountSignIn.SignedIn ? "unity" : "";
            instance.outbox = new ReceiptOutbox(instance.http);
            // ReceiptHook records finished runs into this outbox, which sends them; Enabled is set
            // only after the outbox is in place.
            ReceiptHook.Outbox = instance.outbox;
            instance.outbox.Answered += delegate(RunReceipt r, ReceiptAnswer a)
            {
                Debug.Log("[Services] a run handed in: " +
                    (a != null ? a.Status.ToString() : "no answer"));
            };
            ReceiptHook.Enabled = true;
            // The second Answered handler tells the boards whether the run counted; a null answer
            // counts as not accepted.
            BoardsCache boards = BoardsCache.Boot(instance.http.Raw);
            instance.outbox.Answered += delegate(RunReceipt r, ReceiptAnswer a)
                { boards.RunAnswered(a != null && a.Status == ReceiptStatus.Accepted); };

            keeperStore = new KeeperTokenStore(
                Application.isBatchMode || Application.isEditor ? null : Application.persistentDataPath);
            keeperUrl = go.Url;
            // The menu reads these delegates each time it draws or acts, so the words always
            // reflect the current static flags.
            AccountGate.Word = delegate
            {
                if (signingIn) return "SIGNING IN...";
                return AnySignedIn ? "SIGNED IN — SIGN OUT" : "SIGN IN WITH DISCORD";
            };
            AccountGate.UnityWord = delegate
            {
                if (KeeperSession.SignedIn) return "SIGNED IN WITH DISCORD";
                return AccountSignIn.SignedIn ? "SIGNED IN WITH UNITY" : "SIGN IN WITH UNITY";
            };
            AccountGate.SignedIn = delegate { return AnySignedIn; };
            AccountGate.SignIn = async delegate { await SignInDiscord(); };
            AccountGate.SignInUnity = async delegate { await SignIn(); };
            AccountGate.SignOut = delegate { SignOut(); };
            required = go.SignInRequired;
            // A stored Discord login is used only while its expiry in Unix milliseconds is still
            // ahead: one expiring exactly now fails the > test and is erased, and a live one is
            // set and then renewed in the background.
            KeeperLogin keeper = keeperStore.Load();
            if (keeper != null && keeper.ExpiresAtMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                KeeperSession.Set(keeper);
                RefreshKeeper();
            }
            else if (keeper != null)
            {
                keeperStore.Clear();
            }
            // With sign-in required, a Unity restore is tried only when no Discord session was
            // loaded just above.
            if (required)
            {
                AccountGate.Holds = delegate { return Holds(); };
                Debug.Log("[Services] sign-in required: play waits for a Discord or Unity account");
                if (!KeeperSession.SignedIn) Restore();
            }
            else
            {
                Debug.Log("[Services] sign-in optional: guests may play");
                // Optional mode starts a guest sign-in at once, so receipts can carry a Unity
                // token.
                Guest();
            }
        }

        private static bool SignedOnce
        {
            // Any PlayerPrefs failure reads as never signed in, which keeps play held when the
            // connection is down.
            get { try { return PlayerPrefs.GetInt(SignedOnceKey, 0) == 1; } catch (Exception) { return false; } }
        }

        private static void SetSignedOnce(bool on)
        {
            // Failures are swallowed: the flag is only a hint for offline play.
            try { PlayerPrefs.SetInt(SignedOnceKey, on ? 1 : 0); PlayerPrefs.Save(); } catch (Exception) { }
        }

        /// <summary>
        /// True only while sign-in is required and absent.
        /// The play line says why.
        /// </summary>
        private static bool Holds()
        {
            // Checked in order: an interactive sign-in, a restore in progress, offline after an
            // earlier account sign-in (play is allowed), offline, then not signed in. The first
            // match sets the message.
            if (!required || AnySignedIn) return false;
            string said;
            if (signingIn) said = "SIGNING IN... FINISH IN THE BROWSER";
            else if (restoring) said = "CHECKING YOUR SIGN-IN: TRY AGAIN IN A MOMENT";
            else if (unreachable && SignedOnce) return false;
            else if (unreachable) said = "NO CONNECTION: CHECK THE INTERNET, THEN CHOOSE SIGN IN";
            else said = "SIGN IN FIRST: CHOOSE SIGN IN WITH DISCORD AT THE TOP RIGHT";
            // The reason goes to the home screen when one exists and is logged either way.
            GameFlow flow = GameFlow.Instance;
            if (flow != null && flow.Home != null) flow.Home.Tell(said);
            Debug.Log("[Services] play held until sign-in: " + said);
            return true;
        }

        private static Task Restore()
        {
            // A restore still running is shared rather than started twice.
            if (restore != null && !restore.IsCompleted) return restore;
            // Already signed in through either path: nothing to restore.
            if (AnySignedIn) return Task.CompletedTask;
            return restore = RestoreOnce();
        }

        /// <summary>
        /// The earlier sign-in on this computer, kept in Unity's own session token.
        /// It is kept only if it belongs to an account: a bare guest is ended,
        /// since sign-in is required.
        /// </summary>
        private static async Task RestoreOnce()
        {
            restoring = true;
            try
            {
                // Initialization may already have been started by GuestOnce or another caller, so
                // this waits by yielding until it leaves Initializing.
                if (UnityServices.State == ServicesInitializationState.Uninitialized)
                    await UnityServices.InitializeAsync(new InitializationOptions().SetProfile(Profile));
                while (UnityServices.State == ServicesInitializationState.Initializing) await Task.Yield();
                // Unity's own services did not start on this computer: a network or
                // Unity problem, nothing to do with the player having no account.
                if (UnityServices.State != ServicesInitializationState.Initialized)
                {
                    unreachable = true;
                    return;
                }
                IAuthenticationService auth = AuthenticationService.Instance;
                // Not signed in yet: a session token kept by Unity lets the anonymous sign-in
                // below resume that same player; without one there is nothing to restore, and that
                // is a definite answer, not an offline one.
                if (!auth.IsSignedIn)
                {
                    // Nothing kept on this computer: there is nothing to restore.
                    if (!auth.SessionTokenExists) { unreachable = false; return; }
                    await auth.SignInAnonymouslyAsync();
                }
                // Player info is fetched before AccountSignIn.HasAccount is read.
                await auth.GetPlayerInfoAsync();
                if (AccountSignIn.HasAccount)
                {
                    SetSignedOnce(true);
                    // Relay is told that an account sign-in stands while AccountSignIn says so.
                    UnityRelayServices.SignedInByAccount = delegate { return AccountSignIn.SignedIn; };
                    Debug.Log("[Services] signed in again with the Unity account");
                }
                else
                {
                    // Only a guest was kept here: with sign-in required it is ended.
                    auth.SignOut(true);
                    SetSignedOnce(false);
                    Debug.Log("[Services] an old guest session was ended: sign-in is required");
                }
                unreachable = false;
            }
            catch (AuthenticationException e) when (e.ErrorCode == AuthenticationErrorCodes.InvalidSessionToken)
            {
                // Unity has let go of it (long abandoned, or asked to sign in again):
                // back to the screen that asks. Nothing thrown here is shown to the
                // player: this runs with no part in the menu.
                SetSignedOnce(false);
                // A rejected token is a definite answer, so Holds falls back to asking for sign-in
                // rather than allowing offline play.
                unreachable = false;
                Debug.Log("[Services] the earlier sign-in is no longer good: sign-in is required");
            }
            catch (Exception e)
            {
                // No confirmed answer (a network or Unity problem): nothing was
                // decided. The next look at the game checks again.
                unreachable = true;
                // unreachable is set, so Update retries every 30 seconds if an account was signed
                // in before.
                Debug.Log("[Services] could not check the earlier sign-in (" + e.GetType().Name + ")");
            }
            finally { restoring = false; }
        }

        /// <summary>
        /// Exception type name last logged by GuestOnce: two HttpRequestExceptions in a row log
        /// once, and a success resets it.
        /// </summary>
        private static string lastProblem = "";

        /// <summary>
        /// A Discord token wins outright. Otherwise the Unity session is restored (required) or
        /// signed in as a guest (optional), and its access token is returned only if Unity is
        /// initialized and signed in; otherwise null is returned.
        /// </summary>
        private static async Task<string> Token()
        {
            if (KeeperSession.SignedIn) return KeeperSession.Token;
            if (required) await Restore();
            else await Guest();
            return UnityServices.State == ServicesInitializationState.Initialized
                && AuthenticationService.Instance.IsSignedIn
                ? AuthenticationService.Instance.AccessToken
                : null;
        }

        private static Task Guest()
        {
            // Shares the running guest task; an existing Unity sign-in needs no new one.
            if (guest != null && !guest.IsCompleted) return guest;
            if (UnityServices.State == ServicesInitializationState.Initialized
                && AuthenticationService.Instance.IsSignedIn)
                return Task.CompletedTask;
            return guest = GuestOnce();
        }

        /// <summary>
        /// One guest sign-in, and only if nobody is signed in or signing in
        /// at this moment.
        /// </summary>
        private static async Task GuestOnce()
        {
            try
            {
                if (UnityServices.State == ServicesInitializationState.Uninitialized)
                    await UnityServices.InitializeAsync(new InitializationOptions().SetProfile(Profile));
                while (UnityServices.State == ServicesInitializationState.Initializing) await Task.Yield();
                // A failed initialization ends here without a log; the next Token call tries
                // again.
                if (UnityServices.State != ServicesInitializationState.Initialized) return;
                IAuthenticationService auth = AuthenticationService.Instance;
                // Rechecked after the awaits: an interactive sign-in may have begun meanwhile, and
                // a guest must not be placed under it.
                if (signingIn || auth.IsSignedIn) return;
                await auth.SignInAnonymouslyAsync();
                // A failed player-info fetch is ignored: the guest sign-in already stands.
                try { await auth.GetPlayerInfoAsync(); }
                catch (Exception) { }
                if (AccountSignIn.HasAccount)
                {
                    UnityRelayServices.SignedInByAccount = delegate { return AccountSignIn.SignedIn; };
                }
                Debug.Log("[Services] signed in as a guest");
                lastProblem = "";
            }
            catch (Exception e)
            {
                // Never shown on the screen, and said once here: the game still plays
                // whatever this was (no network, Unity unavailable).
                string said = e.GetType().Name;
                if (said != lastProblem) Debug.Log("[Services] no guest sign-in yet (" + said + "); the game goes on without the service");
                lastProblem = said;
            }
        }

        private static async Task SignIn()
        {
            // A second press while signing in does nothing.
            if (signingIn) return;
            signingIn = true;
            try
            {
                // A Unity session must exist before the account sign-in, so it is restored or made
                // as a guest first.
                if (required) await Restore();
                else await Guest();
                await AccountSignIn.SignInAsync();
                // SignedOnce and unreachable are touched only in required mode, where Holds reads
                // them.
                if (required && AccountSignIn.SignedIn) { SetSignedOnce(true); unreachable = false; }
                // Receipts held back without a usable token are sent now with the account's.
                if (instance != null && instance.outbox != null) instance.outbox.Flush();
            }
            finally { signingIn = false; }
        }

        private static async Task SignInDiscord()
        {
            if (signingIn) return;
            signingIn = true;
            try
            {
                // The browser opener throws in batch runs, where no one can answer the page; that
                // exception ends this sign-in.
                KeeperLogin login = await new DiscordSignIn(keeperUrl,
                    delegate(string u)
                    {
                        if (Application.isBatchMode) throw new InvalidOperationException("no browser in a batch run");
                        Application.OpenURL(u);
                    })
                {
                    // The web page has to be in the player's hand and their answer may
                    // take a few minutes: say so plainly, and say what happens next.
                    Opened = delegate
                    {
                        GameFlow flow = GameFlow.Instance;
                        if (flow != null && flow.Home != null)
                            flow.Home.Tell("DISCORD OPENED IN YOUR BROWSER: SAY YES THERE, THEN COME BACK");
                    }
                }.Run();
                KeeperSession.Set(login);
                // A failed save leaves the session live for this run only.
                try { keeperStore.Save(login); }
                catch (Exception e)
                {
                    Debug.Log("[Services] the sign-in could not be kept for next time (" + e.GetType().Name + ")");
                }
                SetSignedOnce(true);
                unreachable = false;
                Debug.Log("[Services] signed in with Discord");
                // Pending receipts are sent with the new Discord token.
                if (instance != null && instance.outbox != null) instance.outbox.Flush();
            }
            finally { signingIn = false; }
        }

        /// <summary>
        /// A null answer from the server ends the Discord session and erases it, and a restore
        /// starts if sign-in is required. An exception keeps the current session.
        /// </summary>
        private static async Task RefreshKeeper()
        {
            try
            {
                KeeperLogin current = KeeperSession.Current;
                if (current == null) return;
                KeeperLogin fresh = await new DiscordSignIn(keeperUrl, _ => {}).Refresh(current.Token);
                if (fresh == null)
                {
                    KeeperSession.Clear();
                    keeperStore.Clear();
                    SetSignedOnce(false);
                    Debug.Log("[Services] the Discord sign-in no longer stands: sign-in is required");
                    if (required) Restore();
                    return;
                }
                KeeperSession.Set(fresh);
                keeperStore.Save(fresh);
                SetSignedOnce(true);
            }
            catch (Exception e)
            {
                // No answer or a broken answer is not the account's end.
                Debug.Log("[Services] could not renew the Discord sign-in just now (" + e.GetType().Name + "); it stays");
            }
        }

        /// <summary>
        /// Drops the Discord session and its stored copy, signs the Unity account out and forgets
        /// the guest task, so the next Guest starts a fresh one. Optional mode signs in a guest
        /// straight away.
        /// </summary>
        private static void SignOut()
        {
            if (KeeperSession.SignedIn) { KeeperSession.Clear(); keeperStore.Clear(); }
            AccountSignIn.SignOut();
            guest = null;
            if (required) SetSignedOnce(false);
            else Guest();
        }

        /// <summary>
        /// Starts true so the first flush waits for a real return from a map. course is the last
        /// course pushed to the receipt assembler, attached is the RunManager that receives the
        /// listener, and entryAdded keeps the home entries from being added twice.
        /// </summary>
        private bool wasInMenu = true;
        private string course = "";
        private float nextLook;
        private RunManager attached;
        private bool entryAdded;
        private void Update()
        {
            // Looked at a couple of times a second: nothing here is needed every frame.
            if (Time.unscaledTime < nextLook) return;
            // Half a second between looks: about two per second.
            nextLook = Time.unscaledTime + 0.5f;
            TellEmail();
            // An automatic retry runs at most every 30 seconds, only while required, signed out,
            // idle, offline and after an earlier account sign-in; other cases wait for the player.
            if (required && Time.unscaledTime >= nextRestore && !AnySignedIn
                && !restoring && !signingIn && unreachable && SignedOnce)
            {
                nextRestore = Time.unscaledTime + 30f;
                Restore();
            }
            RunManager runs = RunManager.Instance;
            GameFlow flow = GameFlow.Instance;
            // Each time RunManager.Instance differs from the attached one, the listener is
            // attached to the new one.
            if (runs != null && runs != attached)
            {
                ReceiptListener.Attach(runs);
                attached = runs;
                Debug.Log("[Services] listening for finished runs");
            }
            if (flow != null)
            {
                // Where the run is played drives what the receipt is awarded for.
                PlaceInfo place = PlaceBoot.Current;
                // Street counts only with no place loaded, model street 0 and StreetNight set.
                bool street = place == null && flow.Model != null
                    && flow.Model.Street == 0 && flow.Model.StreetNight;
                string course = ServicesSwitch.CourseOf(place != null ? place.id : null, street);
                Place running = flow.Place;
                bool aMap = running == Place.Riding || running == Place.Paused || running == Place.Results;
                // The course is updated only while riding, paused or on results, and only when it
                // changes, so the menu keeps the last one.
                if (aMap && course != this.course)
                {
                    this.course = course;
                    ReceiptHook.Assembler.CourseId = course;
                    ReceiptHook.Assembler.ChallengeId = ServicesSwitch.ChallengeOf(course);
                    if (BoardsCache.Current != null) BoardsCache.Current.SetCourse(course);
                }
                bool inMenu = !aMap;
                // Leaving a map for the menu flushes the outbox once per return.
                if (inMenu && !wasInMenu) outbox.Flush();
                wasInMenu = inMenu;
                if (!entryAdded && flow.Home != null)
                {
                    entryAdded = true;
                    flow.Home.Add(HomeEntries.Entry.LeaderboardSky);
                    flow.Home.Add(HomeEntries.Entry.LeaderboardStreet);
                    flow.Home.Add(HomeEntries.Entry.LeaderboardRain);
                    // Sky maps to the Discord entry (true) and Street to the Unity entry (false);
                    // other entries are not handled here.
                    flow.Home.Chosen += delegate(HomeEntries.Entry e)
                    {
                        if (e == HomeEntries.Entry.LeaderboardSky) Chosen(flow.Home, true);
                        else if (e == HomeEntries.Entry.LeaderboardStreet) Chosen(flow.Home, false);
                    };
                }
            }
        }

        private void TellEmail()
        {
            // Skipped while a send runs, before the client exists, during the 60-second back-off,
            // or under a Discord session.
            if (emailBusy || http == null || Time.unscaledTime < nextEmail || KeeperSession.SignedIn) return;
            string email = AccountSignIn.Email();
            // AccountEmail.ToSend compares the current email with the last one accepted.
            if (!AccountEmail.ToSend(email, emailSent)) return;
            // Runs without being awaited; emailBusy keeps only one send in flight.
            SendEmail(email);
        }

        private bool emailBusy;
        private async Task SendEmail(string email)
        {
            emailBusy = true;
            try
            {
                // A false result leaves emailSent and nextEmail as they were, so the next
                // half-second look tries again.
                if (await http.SendEmail(email))
                {
                    emailSent = email;
                    Debug.Log("[Services] the account's email handed in");
                }
            }
            catch (Exception e)
            {
                // Nothing waits on this: a later look tries again.
                nextEmail = Time.unscaledTime + 60f;
                Debug.Log("[Services] the account's email was not handed in (" + e.GetType().Name + ")");
            }
            finally { emailBusy = false; }
        }

        /// <summary>
        /// The top entry (discord = true) signs in with Discord, and signed
        /// in it signs out. The middle entry (discord = false) signs in with
        /// the Unity account; signed in, it only says to sign out first.
        /// Whatever happens is said on the play word (Tell).
        /// </summary>
        private static async void Chosen(HomeEntries home, bool discord)
        {
            // As an async void, nothing can reach the caller, so every failure is caught and told
            // on the home screen.
            try
            {
                if (signingIn) return;
                // Signed in: the Discord entry signs out, and the Unity entry only asks for a
                // sign-out first.
                if (AnySignedIn)
                {
                    if (discord)
                    {
                        SignOut();
                        home.Tell(required ? "SIGNED OUT: SIGN IN TO PLAY" : "SIGNED OUT: PLAYING AS A GUEST");
                    }
                    else
                        home.Tell("YOU ARE SIGNED IN. CHOOSE SIGN OUT FIRST TO CHANGE ACCOUNT");
                    return;
                }
                if (discord)
                {
                    home.Tell("OPENING DISCORD IN YOUR BROWSER...");
                    await SignInDiscord();
                    // After the await, the Discord session itself decides the message;
                    // JoinedServer adds the server note.
                    home.Tell(KeeperSession.SignedIn
                        ? (KeeperSession.Current.JoinedServer ? "SIGNED IN. YOU ARE IN THE DISCORD SERVER TOO" : "SIGNED IN")
                        : "NOT SIGNED IN: CHOOSE SIGN IN TO TRY AGAIN");
                    return;
                }
                home.Tell("BROWSER OPENS. THE GAME WILL SEE THE EMAIL ON YOUR ACCOUNT");
                await SignIn();
                home.Tell(AccountSignIn.SignedIn ? "SIGNED IN" : "NOT SIGNED IN: CHOOSE SIGN IN TO TRY AGAIN");
            }
            catch (DiscordSignInException e)
            {
                // The exception's own message is shown as it is; the log notes only whether it
                // timed out.
                Debug.Log("[Services] the Discord sign-in did not finish (" + (e.Timeout ? "time" : "refused") + ")");
                if (home != null) home.Tell(e.Message);
            }
            catch (Exception e)
            {
                Debug.Log("[Services] the sign-in did not finish (" + e.GetType().Name + ")");
                // TimeoutException asks to retry, HttpRequestException or any type name containing
                // "Request" reports no connection, and anything else is a general failure.
                if (home != null) home.Tell(
                    e is TimeoutException ? "THE SIGN-IN WAS NOT FINISHED: TRY AGAIN"
                    : e is System.Net.Http.HttpRequestException || e.GetType().Name.Contains("Request") ? "NO CONNECTION OR UNITY IS DOWN: TRY AGAIN"
                    : "COULD NOT SIGN IN: TRY AGAIN");
            }
        }
    }
}
