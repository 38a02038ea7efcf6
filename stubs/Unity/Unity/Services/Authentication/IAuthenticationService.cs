// Stand-in for Unity.Services.Authentication.IAuthenticationService: what the sign-in service offers.
using System.Threading.Tasks;

namespace Unity.Services.Authentication
{
    /// <summary>
    /// Lacks the library's sign-in events and most of its sign-in methods.
    /// </summary>
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        bool SessionTokenExists { get; }
        string AccessToken { get; }
        string PlayerId { get; }
        string Profile { get; }
        PlayerInfo PlayerInfo { get; }
        Task SignInAnonymouslyAsync();
        Task SignInWithUnityAsync(string token);
        Task LinkWithUnityAsync(string token);
        Task<PlayerInfo> GetPlayerInfoAsync();
        void SignOut(bool clearCredentials = false);
        void SwitchProfile(string profile);
    }
}
