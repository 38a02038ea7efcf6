using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using NorvaLor.Contracts;

namespace NorvaLor.Services
{
    /// <summary>
    /// Discord sign-in through the game's keeper server: the server hands out a Discord page to
    /// open and a state to ask about; once the player says yes there, the server answers the
    /// state with a login.
    ///
    ///   POST /v1/discord/start            -> {"state", "url"}
    ///   GET  /v1/discord/poll?state=S     -> 202 waiting, 200 the login, 403 refused
    ///   POST /v1/discord/refresh (Bearer) -> 200 a fresh login, 401 no longer good
    ///
    /// A login is {"token", "expiresAtMs", "playerId", "name", "joinedServer"}.
    /// </summary>
    public sealed class DiscordSignIn
    {
        public static readonly TimeSpan Wait = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

        /// <summary>Called once the page is open, to tell the player where to look.</summary>
        public Action Opened;

        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private readonly string url;
        private readonly Action<string> open;

        public DiscordSignIn(string url, Action<string> open)
        {
            this.url = url;
            this.open = open;
        }

        public async Task<KeeperLogin> Run()
        {
            var started = await Call(HttpMethod.Post, "/v1/discord/start", null);
            if (started.status != 200) throw new HttpRequestException("the sign-in did not start: HTTP " + started.status);
            var s = new FieldReader(JsonParser.Parse(started.body));
            string state = s.Str("state");
            open(s.Str("url"));
            Opened?.Invoke();
            DateTime until = DateTime.UtcNow + Wait;
            while (DateTime.UtcNow < until)
            {
                var r = await Call(HttpMethod.Get, "/v1/discord/poll?state=" + Uri.EscapeDataString(state), null);
                if (r.status == 200) return Login(r.body);
                if (r.status == 403) throw new DiscordSignInException("DISCORD SAID NO: CHOOSE SIGN IN TO TRY AGAIN", false);
                if (r.status != 202) throw new HttpRequestException("the sign-in was not answered: HTTP " + r.status);
                await Task.Delay(PollEvery);
            }
            throw new DiscordSignInException("THE DISCORD SIGN-IN TOOK TOO LONG: TRY AGAIN", true);
        }

        /// <summary>A fresh login for a kept token; null when the server says the token no longer stands.</summary>
        public async Task<KeeperLogin> Refresh(string token)
        {
            var r = await Call(HttpMethod.Post, "/v1/discord/refresh", token);
            if (r.status == 401) return null;
            if (r.status != 200) throw new HttpRequestException("the sign-in was not renewed: HTTP " + r.status);
            return Login(r.body);
        }

        private async Task<(int status, string body)> Call(HttpMethod method, string path, string token)
        {
            using (var request = new HttpRequestMessage(method, url + path))
            {
                if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (method == HttpMethod.Post) request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Client.SendAsync(request))
                    return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
            }
        }

        private static KeeperLogin Login(string body)
        {
            var r = new FieldReader(JsonParser.Parse(body));
            var login = new KeeperLogin
            {
                Token = r.Str("token"),
                ExpiresAtMs = r.Long("expiresAtMs"),
                PlayerId = r.Str("playerId"),
                Name = r.OptStr("name"),
                JoinedServer = r.OptBool("joinedServer"),
            };
            r.Finish();
            return login;
        }
    }
}
