// Stand-in for Unity.Services.Authentication.PlayerAccounts.PlayerAccountService: Unity Player Accounts sign-in: StartSignInAsync signs this machine's local account in (no browser) and raises SignedIn.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Authentication.PlayerAccounts
{
    /// <summary>
    /// Its access token is the OS user name with a fixed prefix, unlike the signed tokens Unity
    /// issues.
    /// </summary>
    public sealed class PlayerAccountService
    {
        public static PlayerAccountService Instance { get; } = new PlayerAccountService();

        public event Action SignedIn;
        public bool IsSignedIn => AccessToken != null;
        public string AccessToken { get; private set; }
        public IdTokenClaims IdTokenClaims { get; private set; }

        public async Task StartSignInAsync(bool isSigningUp = false)
        {
            string user = Environment.UserName;
            AccessToken = "local-account." + user;
            IdTokenClaims = new IdTokenClaims { Email = user + "@localhost", Sub = user };
            SignedIn?.Invoke();
            return;
        }

        public void SignOut() { AccessToken = null; IdTokenClaims = null; }
    }
}
