using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using NorvaLor.Contracts;

namespace NorvaLor.Services
{
    /// <summary>
    /// The game's server at one address: plain HTTP calls (method, path, body) answered with
    /// (status, body), each carrying the sign-in's token and provider when there is one.
    /// </summary>
    public sealed class HttpKeeperService
    {
        public const string EmailPath = "/v1/account/email";

        public readonly string Name;
        public readonly string Url;
        /// <summary>The sign-in's provider, sent as X-Provider when not empty.</summary>
        public Func<string> Provider;
        private readonly Func<Task<string>> token;
        private readonly HttpClient client;

        /// <summary>A null client uses one of its own.</summary>
        public HttpKeeperService(string name, string url, Func<Task<string>> token, HttpClient client)
        {
            Name = name;
            Url = url;
            this.token = token;
            this.client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        }

        /// <summary>One call; a body goes as JSON. Throws when the server is not reached.</summary>
        public async Task<(int status, string body)> Raw(string method, string path, string body)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method), Url + path))
            {
                string t = token != null ? await token() : null;
                if (!string.IsNullOrEmpty(t)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t);
                string p = Provider != null ? Provider() : null;
                if (!string.IsNullOrEmpty(p)) request.Headers.Add("X-Provider", p);
                if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await client.SendAsync(request))
                {
                    return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
                }
            }
        }

        /// <summary>Hands the account's email in; true when the server kept it.</summary>
        public async Task<bool> SendEmail(string email)
        {
            var r = await Raw("POST", EmailPath, JsonWriter.Canonical(JsonValue.NewObject().Set("email", email)));
            return r.status == 200;
        }
    }
}
