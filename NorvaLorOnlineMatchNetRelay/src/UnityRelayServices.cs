/*
 * Wraps the Unity Gaming Services Relay for the match layer. SignInAsync initializes Unity
 * Services once per process and signs in anonymously under the given profile. HostAsync creates an
 * allocation and its join code, and JoinAsync joins an allocation by code; both return a
 * RelayGrant whose ServerData is built for DTLS. Every failure leaves as a RelayCallException,
 * with Translate sorting Unity's Relay and common error codes into RelayReason values. The
 * initialization task and profile are static, so every instance shares them.
 */
using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;

namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// The production Relay client: Unity Gaming Services, anonymous.
    /// </summary>
    public sealed class UnityRelayServices : IRelayServices
    {
        /// <summary>
        /// DTLS from the very first packet: the connection type every allocation's server
        /// data is built for.
        /// </summary>
        public const string ConnectionType = "dtls";

        /// <summary>
        /// Initialize is once per process; it is started again only after it faulted or was
        /// canceled. A different profile afterwards is switched to in place.
        /// </summary>
        private static Task initializing;

        private static string initializedProfile;

        /// <summary>
        /// When set and it reports true while a session is signed in, that session is kept
        /// as it is.
        /// </summary>
        public static Func<bool> SignedInByAccount;

        public async Task SignInAsync(string profile)
        {
            try
            {
                // A completed or still-running initialization is awaited again rather than
                // restarted, so concurrent callers share one task; only a faulted or canceled one
                // is replaced.
                if (initializing == null || initializing.IsFaulted || initializing.IsCanceled)
                {
                    // When services were initialized elsewhere and this class never started them,
                    // that state is accepted as done. After a fault (initializing is set),
                    // InitializeAsync is always called again.
                    if (UnityServices.State == ServicesInitializationState.Uninitialized || initializing != null)
                    {
                        initializedProfile = profile;
                        initializing = UnityServices.InitializeAsync(new InitializationOptions().SetProfile(profile));
                    }
                    else
                    {
                        // Services started elsewhere may carry another profile; the profile check
                        // below brings it in line.
                        initializing = Task.CompletedTask;
                    }
                }
                await initializing;
                var a = AuthenticationService.Instance;
                // Already signed in by account: keep that session.
                if (SignedInByAccount != null && a.IsSignedIn && SignedInByAccount()) return;
                // Example: initialized with profile "a" and later called with "b", the task is
                // already complete, so the "a" session is signed out and the profile switched to
                // "b" before the anonymous sign-in.
                if (a.Profile != profile)
                {
                    if (a.IsSignedIn) a.SignOut(false);
                    a.SwitchProfile(profile);
                    initializedProfile = profile;
                }
                // With the same profile and a live session, nothing is signed in again, so a
                // repeated call is cheap.
                if (!a.IsSignedIn) await a.SignInAnonymouslyAsync();
            }
            catch (RelayCallException)
            {
                // An exception already in the taxonomy passes through as is instead of being
                // wrapped again as SignInFailed.
                throw;
            }
            catch (Exception e)
            {
                // SignInFailed is only the fallback; Translate can still pick a more specific
                // reason such as Timeout.
                throw Translate(e, RelayReason.SignInFailed);
            }
        }

        public async Task<RelayGrant> HostAsync(int maxConnections)
        {
            try
            {
                var a = await RelayService.Instance.CreateAllocationAsync(maxConnections);
                // The join code is requested for the new allocation's id, so it can only come
                // after the allocation exists.
                var c = await RelayService.Instance.GetJoinCodeAsync(a.AllocationId);
                // A null region or code becomes an empty string, so the grant's string fields are
                // never null.
                return new RelayGrant { ServerData = a.ToRelayServerData(ConnectionType), Region = a.Region ?? "", JoinCode = c ?? "", AllocationId = a.AllocationId.ToString() };
            }
            catch (Exception e)
            {
                throw Translate(e, RelayReason.RelayFailed);
            }
        }

        public async Task<RelayGrant> JoinAsync(string joinCode)
        {
            try
            {
                var a = await RelayService.Instance.JoinAllocationAsync(joinCode);
                // The service returns no code on join, so the caller's code is echoed back into
                // the grant.
                return new RelayGrant { ServerData = a.ToRelayServerData(ConnectionType), Region = a.Region ?? "", JoinCode = joinCode, AllocationId = a.AllocationId.ToString() };
            }
            catch (Exception e)
            {
                // joining: true lets missing or conflicting allocations read as NotFound or
                // RoomFull instead of RelayFailed.
                throw Translate(e, RelayReason.NotFound, joining: true);
            }
        }

        /// <summary>
        /// The Unity exceptions sorted into the taxonomy. A join reads a missing allocation or
        /// code as NotFound: the player sees "that room is gone" rather than the Relay
        /// service's own spelling of it.
        /// </summary>
        public static RelayCallException Translate(Exception e, RelayReason fallback, bool joining = false)
        {
            while (e is AggregateException g && g.InnerExceptions.Count == 1) e = g.InnerException;
            // Single-inner AggregateExceptions are peeled layer by layer; one with several inner
            // exceptions is kept whole and gets the fallback reason.
            var name = e.GetType().Name + ": " + e.Message;
            if (e is RelayServiceException r) return new RelayCallException(FromRelay(r.Reason, joining, fallback), name + " [" + r.Reason + " " + (int)r.Reason + "]", e);
            if (e is RequestFailedException q) return new RelayCallException(FromCommon(q.ErrorCode, fallback), name + " [code " + q.ErrorCode + "]", e);
            return new RelayCallException(fallback, name, e);
        }

        /// <summary>
        /// Example: Conflict while joining yields RoomFull, while hosting RelayFailed; reasons not
        /// listed here fall back to the caller's reason.
        /// </summary>
        private static RelayReason FromRelay(RelayExceptionReason r, bool joining, RelayReason fallback)
        {
            switch (r)
            {
                case RelayExceptionReason.BadGateway:
                case RelayExceptionReason.ServiceUnavailable:
                case RelayExceptionReason.NetworkError:
                    return RelayReason.ServiceUnavailable;
                case RelayExceptionReason.RequestTimeOut:
                case RelayExceptionReason.GatewayTimeout:
                    return RelayReason.Timeout;
                case RelayExceptionReason.InvalidRequest:
                case RelayExceptionReason.BadRequest:
                case RelayExceptionReason.AllocationNotFound:
                case RelayExceptionReason.JoinCodeNotFound:
                case RelayExceptionReason.EntityNotFound:
                    // Bad or invalid requests count as NotFound on join too, so a malformed code
                    // also reads as a missing room.
                    return joining ? RelayReason.NotFound : RelayReason.RelayFailed;
                case RelayExceptionReason.Conflict:
                    return joining ? RelayReason.RoomFull : RelayReason.RelayFailed;
                case RelayExceptionReason.Unauthorized:
                    return RelayReason.SignInFailed;
                case RelayExceptionReason.NoSuitableRelay:
                case RelayExceptionReason.PaymentRequired:
                case RelayExceptionReason.Forbidden:
                case RelayExceptionReason.TooManyRequests:
                case RelayExceptionReason.UnavailableForLegalReasons:
                    return RelayReason.Refused;
                default:
                    return fallback;
            }
        }

        /// <summary>
        /// Used for RequestFailedExceptions that are not Relay-specific, such as those from
        /// initialization or sign-in; unlisted codes use the fallback.
        /// </summary>
        private static RelayReason FromCommon(int code, RelayReason fallback)
        {
            switch (code)
            {
                case CommonErrorCodes.TransportError:
                case CommonErrorCodes.ServiceUnavailable:
                    return RelayReason.ServiceUnavailable;
                case CommonErrorCodes.Timeout:
                    return RelayReason.Timeout;
                case CommonErrorCodes.TooManyRequests:
                case CommonErrorCodes.Forbidden:
                case CommonErrorCodes.ProjectPolicyAccessDenied:
                    return RelayReason.Refused;
                default:
                    return fallback;
            }
        }
    }
}
