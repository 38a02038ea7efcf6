// The game's server stand-in: what it keeps and answers, in memory. Receipts and boards go through
// ServiceCore (001 Services/ServiceRules.cs), the rules the real server applies; sign-in is a local
// guest: a bearer token names its player, and a Discord sign-in is said yes to at once.
using System;
using System.Collections.Generic;
using System.Text;
using NorvaLor.Contracts;
using NorvaLor.Services;

namespace NorvaLor.Server
{
    public sealed class GameServerState
    {
        public readonly ServiceCore Core = new ServiceCore();
        public string News = "FROM THE CREW: THIS IS THE STAND-IN SERVER ON THIS MACHINE.";

        private readonly object gate = new object();
        private readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> emails = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, HashSet<string>> friends = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        private readonly Dictionary<string, KeeperLogin> keeper = new Dictionary<string, KeeperLogin>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> states = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<JsonValue> feed = new List<JsonValue>();
        private readonly Dictionary<string, long> at = new Dictionary<string, long>(StringComparer.Ordinal);

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>The player a bearer token stands for, or null for none.</summary>
        public string PlayerOf(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (gate)
            {
                if (keeper.TryGetValue(token, out KeeperLogin k)) return k.PlayerId;
            }
            return "u-" + JsonWriter.Sha256Hex(Encoding.UTF8.GetBytes(token)).Substring(0, 24);
        }

        public (int, string) Receipt(string player, string body)
        {
            if (player == null) return (401, "{}");
            JsonValue json;
            try { json = JsonParser.Parse(body ?? ""); }
            catch (JsonParseException e) { return (400, Message(e.Message)); }
            lock (gate)
            {
                ReceiptAnswer a = Core.Submit(player, json, Now, out bool changed);
                if (a.Status == ReceiptStatus.Accepted && a.Result != null && a.Result.Finished)
                {
                    RunReceipt r = RunReceipt.FromJson(json);
                    at[player] = Now;
                    feed.Insert(0, JsonValue.NewObject().Set("kind", "run").Set("playerId", player).Set("name", NameOf(player))
                        .Set("course", r.CourseId).Set("score", r.BankedScore).Set("timeMs", r.ElapsedMs).Set("atMs", Now));
                }
                return (200, a.Canonical());
            }
        }

        public (int, string) Home(string player, string course)
        {
            lock (gate)
            {
                List<BoardRow> rows = Rows(course, 50);
                JsonValue top = JsonValue.NewArray();
                for (int i = 0; i < rows.Count && i < 10; i++) top.Add(Row(rows[i], player));
                BoardRow mine = rows.Find(r => r.PlayerId == player);
                JsonValue you = JsonValue.NewObject().Set("state", player == null ? "guest" : mine == null ? "none" : "on");
                if (mine != null) you.Set("week", Row(mine, player)).Set("all", Row(mine, player));
                return (200, JsonWriter.Canonical(JsonValue.NewObject().Set("course", course).Set("online", (long)names.Count)
                    .Set("serviceTimeMs", Now).Set("week", Week().Set("players", (long)rows.Count).Set("top", top)).Set("you", you)));
            }
        }

        public (int, string) Page(string player, string course, string view, int count)
        {
            lock (gate)
            {
                List<BoardRow> rows = Rows(course, 1000);
                if (view == "friends")
                    rows = rows.FindAll(r => r.PlayerId == player || (player != null && friends.TryGetValue(player, out var f) && f.Contains(r.PlayerId)));
                JsonValue list = JsonValue.NewArray();
                for (int i = 0; i < rows.Count && i < count; i++) list.Add(Row(rows[i], player));
                BoardRow mine = rows.Find(r => r.PlayerId == player);
                JsonValue page = JsonValue.NewObject().Set("course", course).Set("view", view).Set("week", Week())
                    .Set("players", (long)rows.Count).Set("online", (long)names.Count).Set("serviceTimeMs", Now)
                    .Set("rows", list).Set("youState", player == null ? "guest" : mine == null ? "none" : "on").Set("friendsOnline", JsonValue.NewArray());
                if (mine != null) page.Set("you", Row(mine, player));
                return (200, JsonWriter.Canonical(page));
            }
        }

        public (int, string) Feed(int count)
        {
            lock (gate)
            {
                JsonValue items = JsonValue.NewArray();
                for (int i = 0; i < feed.Count && i < count; i++) items.Add(feed[i]);
                return (200, JsonWriter.Canonical(JsonValue.NewObject().Set("serviceTimeMs", Now).Set("items", items)));
            }
        }

        public (int, string) Name(string player, string body)
        {
            if (player == null) return (401, "{}");
            string name = Field(body, "name");
            if (string.IsNullOrWhiteSpace(name)) return (400, Message("a name is needed"));
            lock (gate) names[player] = name.Trim();
            return (200, "{}");
        }

        public (int, string) Email(string player, string body)
        {
            if (player == null) return (401, "{}");
            string email = Field(body, "email");
            if (email == null || email.IndexOf('@') <= 0) return (400, Message("not an email address"));
            lock (gate) emails[player] = email;
            return (200, "{}");
        }

        /// <summary>The players who rode a match together are each other's friends.</summary>
        public (int, string) Party(string player, string body)
        {
            if (player == null) return (401, "{}");
            var ids = new List<string> { player };
            JsonValue parsed;
            try { parsed = JsonParser.Parse(body ?? ""); } catch (JsonParseException e) { return (400, Message(e.Message)); }
            if (parsed.Has("playerIds") && parsed.Members["playerIds"].Kind == JsonKind.Array)
                foreach (JsonValue v in parsed.Members["playerIds"].Items) if (v.Kind == JsonKind.String) ids.Add(v.Str);
            lock (gate)
                foreach (string a in ids)
                    foreach (string b in ids)
                        if (a != b) { if (!friends.TryGetValue(a, out var f)) friends[a] = f = new HashSet<string>(); f.Add(b); }
            return (200, "{}");
        }

        public (int, string) NewsAnswer() => (200, JsonWriter.Canonical(JsonValue.NewObject().Set("message", News)));

        public (int, string) Campaign()
        {
            CampaignSnapshot c;
            lock (gate) c = Core.Campaign(Now);
            return c == null ? (404, Message("no campaign")) : (200, c.Canonical());
        }

        /// <summary>Discord through the keeper: the stand-in's page says yes at once for a local guest.</summary>
        public (int, string) DiscordStart(string baseUrl)
        {
            string state = Guid.NewGuid().ToString("N");
            lock (gate) states[state] = "guest-" + state.Substring(0, 8);
            return (200, JsonWriter.Canonical(JsonValue.NewObject().Set("state", state).Set("url", baseUrl + "/discord/yes?state=" + state)));
        }

        public (int, string) DiscordPoll(string state)
        {
            lock (gate)
            {
                if (state == null || !states.TryGetValue(state, out string player)) return (403, Message("no such sign-in"));
                states.Remove(state);
                return (200, Login(player));
            }
        }

        public (int, string) DiscordRefresh(string token)
        {
            lock (gate)
            {
                if (token == null || !keeper.TryGetValue(token, out KeeperLogin k)) return (401, "{}");
                keeper.Remove(token);
                return (200, Login(k.PlayerId));
            }
        }

        private string Login(string player)
        {
            var k = new KeeperLogin { Token = Guid.NewGuid().ToString("N"), ExpiresAtMs = Now + 7L * 24 * 3600 * 1000, PlayerId = player, Name = player.ToUpperInvariant() };
            keeper[k.Token] = k;
            return JsonWriter.Canonical(JsonValue.NewObject().Set("token", k.Token).Set("expiresAtMs", k.ExpiresAtMs)
                .Set("playerId", k.PlayerId).Set("name", k.Name).Set("joinedServer", false));
        }

        private List<BoardRow> Rows(string course, int count)
        {
            if (!ContractIds.IsCourseId(course)) return new List<BoardRow>();
            string key = ContractIds.LeaderboardKey(course, 1, ServicesSwitch.ChallengeOf(course), ContractVersions.RulesVersion, new ServiceRules().Season);
            return Core.Board(key, count).Rows;
        }

        private JsonValue Row(BoardRow r, string player)
        {
            return JsonValue.NewObject().Set("rank", r.Rank).Set("playerId", r.PlayerId).Set("name", NameOf(r.PlayerId))
                .Set("score", r.BankedScore).Set("timeMs", r.ElapsedMs).Set("atMs", at.TryGetValue(r.PlayerId, out long t) ? t : 0)
                .Set("you", r.PlayerId == player);
        }

        /// <summary>This week: from Monday 00:00 UTC to the next.</summary>
        private static JsonValue Week()
        {
            DateTime today = DateTime.UtcNow.Date;
            DateTime start = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            return JsonValue.NewObject().Set("start", start.ToString("yyyy-MM-dd")).Set("endsAtMs", new DateTimeOffset(start.AddDays(7)).ToUnixTimeMilliseconds());
        }

        private string NameOf(string player) => names.TryGetValue(player, out string n) ? n : player;

        private static string Field(string body, string name)
        {
            try
            {
                JsonValue v = JsonParser.Parse(body ?? "");
                return v.Has(name) && v.Members[name].Kind == JsonKind.String ? v.Members[name].Str : null;
            }
            catch (JsonParseException) { return null; }
        }

        private static string Message(string m) => JsonWriter.Canonical(JsonValue.NewObject().Set("message", m));
    }
}
