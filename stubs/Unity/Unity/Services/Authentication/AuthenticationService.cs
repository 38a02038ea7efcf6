// Stand-in for Unity.Services.Authentication.AuthenticationService: sign-in as a local player. A session (player id and identities) is kept per profile under persistentDataPath/UnityServices; an anonymous sign-in resumes a kept session or makes a new guest; a Unity account (the PlayerAccounts stand-in's token) is linked to one player on this machine (persistentDataPath/UnityServices/accounts).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Unity.Services.Authentication
{
    /// <summary>
    /// Works offline: each call finishes synchronously on files under persistentDataPath, where the
    /// library calls the authentication service over the network and raises SignedIn, SignedOut and
    /// other events, which are absent here.
    /// </summary>
    public sealed class AuthenticationService : IAuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new AuthenticationService();
        static string s_Profile = "default";

        PlayerInfo m_Info;
        string m_PlayerId, m_Token;

        internal static void UseProfile(string profile) { if (!string.IsNullOrEmpty(profile)) s_Profile = profile; }

        public bool IsSignedIn => m_PlayerId != null;
        public bool SessionTokenExists => File.Exists(SessionFile);
        public string AccessToken => m_Token;
        public string PlayerId => m_PlayerId;
        public string Profile => s_Profile;
        public PlayerInfo PlayerInfo => m_Info;

        static string SessionFile => Path.Combine(UnityEngine.Application.persistentDataPath, "UnityServices", s_Profile, "session.json");
        static string AccountsDir => Path.Combine(UnityEngine.Application.persistentDataPath, "UnityServices", "accounts");

        sealed class Session { public string PlayerId { get; set; } public List<string> Identities { get; set; } = new List<string>(); }

        static Session Load()
        {
            try { return File.Exists(SessionFile) ? JsonSerializer.Deserialize<Session>(File.ReadAllText(SessionFile)) : null; }
            catch (JsonException) { return null; }
        }

        void Open(Session s)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionFile));
            File.WriteAllText(SessionFile, JsonSerializer.Serialize(s));
            m_PlayerId = s.PlayerId;
            m_Token = "local." + s.PlayerId;   // one account, one token: the server names the same player at every start
            m_Info = null;
        }

        static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 28);

        public async Task SignInAnonymouslyAsync()
        {
            if (IsSignedIn) throw new AuthenticationException(AuthenticationErrorCodes.ClientInvalidUserState, "The player is already signing in.");
            bool kept = File.Exists(SessionFile);
            Session s = Load();
            if (kept && s == null) throw new AuthenticationException(AuthenticationErrorCodes.InvalidSessionToken, "Invalid session token.");
            s ??= new Session { PlayerId = NewId(), Identities = { "anonymous" } };
            Open(s);
            return;
        }

        static string AccountFile(string token)
        {
            string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token ?? ""))).Substring(0, 32);
            return Path.Combine(AccountsDir, key);
        }

        public async Task SignInWithUnityAsync(string token)
        {
            if (string.IsNullOrEmpty(token)) throw new AuthenticationException(AuthenticationErrorCodes.InvalidParameters, "No token.");
            Directory.CreateDirectory(AccountsDir);
            string f = AccountFile(token);
            string id = File.Exists(f) ? File.ReadAllText(f).Trim() : NewId();
            File.WriteAllText(f, id);
            Open(new Session { PlayerId = id, Identities = { "unity" } });
            return;
        }

        public async Task LinkWithUnityAsync(string token)
        {
            if (!IsSignedIn) throw new AuthenticationException(AuthenticationErrorCodes.ClientNoActiveSession, "No session.");
            Directory.CreateDirectory(AccountsDir);
            string f = AccountFile(token);
            if (File.Exists(f) && File.ReadAllText(f).Trim() != m_PlayerId)
                throw new AuthenticationException(AuthenticationErrorCodes.AccountAlreadyLinked, "The Unity account is already linked to another player.");
            File.WriteAllText(f, m_PlayerId);
            Session s = Load() ?? new Session { PlayerId = m_PlayerId };
            if (!s.Identities.Contains("unity")) s.Identities.Add("unity");
            Directory.CreateDirectory(Path.GetDirectoryName(SessionFile));
            File.WriteAllText(SessionFile, JsonSerializer.Serialize(s));
            m_Info = null;
            return;
        }

        public async Task<PlayerInfo> GetPlayerInfoAsync()
        {
            if (!IsSignedIn) throw new AuthenticationException(AuthenticationErrorCodes.ClientNoActiveSession, "No session.");
            Session s = Load();
            var info = new PlayerInfo { Id = m_PlayerId };
            // Each identity's UserId is the player id here, not the user id of the external
            // account as the library reports it.
            if (s != null) foreach (string t in s.Identities) info.Identities.Add(new Identity { TypeId = t, UserId = m_PlayerId });
            m_Info = info;
            return info;
        }

        public void SignOut(bool clearCredentials = false)
        {
            m_PlayerId = null; m_Token = null; m_Info = null;
            if (clearCredentials && File.Exists(SessionFile)) File.Delete(SessionFile);
        }

        /// <summary>
        /// A null or empty name leaves the profile unchanged and other names are not checked,
        /// whereas the library throws for an invalid profile name.
        /// </summary>
        public void SwitchProfile(string profile)
        {
            if (IsSignedIn) throw new AuthenticationException(AuthenticationErrorCodes.ClientInvalidUserState, "Sign out before switching profile.");
            UseProfile(profile);
        }
    }
}
