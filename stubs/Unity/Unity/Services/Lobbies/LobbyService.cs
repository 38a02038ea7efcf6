// Stand-in for Unity.Services.Lobbies.LobbyService: lobbies kept on this machine, one JSON file each in a folder under the temp dir, so processes here find each other's; public lobbies not heartbeated for 30 s drop out of queries; filters and order on the indexed fields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Services.Core;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies
{
    /// <summary>
    /// Update and delete run for any signed-in caller, where the library lets only the host do
    /// them, and queries return every data value whatever its Visibility.
    /// </summary>
    public sealed class LobbyService : ILobbyService
    {
        public static ILobbyService Instance { get; } = new LobbyService();
        static string Dir { get { string d = Path.Combine(Path.GetTempPath(), "unity-lobby-standin"); Directory.CreateDirectory(d); return d; } }
        static string FileOf(string id) => Path.Combine(Dir, id + ".json");

        static void SignedIn()
        {
            if (!Authentication.AuthenticationService.Instance.IsSignedIn) throw new LobbyServiceException(CommonErrorCodes.InvalidToken, "Not signed in.");
        }

        static Lobby Read(string file)
        {
            try { return JsonSerializer.Deserialize<Lobby>(File.ReadAllText(file)); }
            catch (Exception e) when (e is IOException || e is JsonException) { return null; }
        }

        static void Write(Lobby l) => File.WriteAllText(FileOf(l.Id), JsonSerializer.Serialize(l));

        public async Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null)
        {
            SignedIn();
            var l = new Lobby
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 20), Name = lobbyName, MaxPlayers = maxPlayers,
                IsPrivate = options?.IsPrivate ?? false, HostId = Authentication.AuthenticationService.Instance.PlayerId,
                Data = options?.Data ?? new Dictionary<string, DataObject>(),
            };
            Write(l);
            return l;
        }

        public async Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options)
        {
            SignedIn();
            Lobby l = File.Exists(FileOf(lobbyId)) ? Read(FileOf(lobbyId)) : null;
            if (l == null) throw new LobbyServiceException(CommonErrorCodes.NotFound, "Lobby not found.");
            if (options?.Data != null) foreach (var p in options.Data) l.Data[p.Key] = p.Value;
            Write(l);
            return l;
        }

        public async Task DeleteLobbyAsync(string lobbyId)
        {
            SignedIn();
            if (!File.Exists(FileOf(lobbyId))) throw new LobbyServiceException(CommonErrorCodes.NotFound, "Lobby not found.");
            File.Delete(FileOf(lobbyId));
            return;
        }

        public async Task SendHeartbeatPingAsync(string lobbyId)
        {
            SignedIn();
            if (!File.Exists(FileOf(lobbyId))) throw new LobbyServiceException(CommonErrorCodes.NotFound, "Lobby not found.");
            File.SetLastWriteTimeUtc(FileOf(lobbyId), DateTime.UtcNow);
            return;
        }

        static string Field(Lobby l, string field)
        {
            if (l.Data != null)
                foreach (var p in l.Data)
                    if (p.Value.Index.ToString() == field) return p.Value.Value;
            return field == "MaxPlayers" ? l.MaxPlayers.ToString(CultureInfo.InvariantCulture) : field == "Name" ? l.Name : null;
        }

        static int Compare(string a, string b, bool numeric) =>
            numeric ? double.Parse(a ?? "0", CultureInfo.InvariantCulture).CompareTo(double.Parse(b ?? "0", CultureInfo.InvariantCulture)) : string.CompareOrdinal(a, b);

        public async Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = null)
        {
            SignedIn();
            options ??= new QueryLobbiesOptions();
            var found = new List<Lobby>();
            foreach (string f in Directory.GetFiles(Dir, "*.json"))
            {
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromSeconds(30)) continue;
                Lobby l = Read(f);
                if (l == null || l.IsPrivate) continue;
                bool ok = true;
                foreach (QueryFilter q in options.Filters ?? new List<QueryFilter>())
                {
                    // AvailableSlots never matches a data index, so Field gives null and a filter
                    // on it drops every lobby, where the library filters on free slots.
                    string name = q.Field.ToString();
                    string v = Field(l, name);
                    if (v == null) { ok = false; break; }
                    bool numeric = name[0] == 'N' && name.Length == 2 || q.Field == QueryFilter.FieldOptions.MaxPlayers;
                    int c = q.Op == QueryFilter.OpOptions.CONTAINS ? 0 : Compare(v, q.Value, numeric);
                    ok = q.Op switch
                    {
                        QueryFilter.OpOptions.CONTAINS => v.Contains(q.Value ?? ""),
                        QueryFilter.OpOptions.EQ => c == 0, QueryFilter.OpOptions.NE => c != 0,
                        QueryFilter.OpOptions.LT => c < 0, QueryFilter.OpOptions.LE => c <= 0,
                        QueryFilter.OpOptions.GT => c > 0, _ => c >= 0,
                    };
                    if (!ok) break;
                }
                if (ok) found.Add(l);
            }
            foreach (QueryOrder o in options.Order ?? new List<QueryOrder>())
            {
                string name = o.Field.ToString();
                // Only N1 to N5 sort as numbers here, so MaxPlayers sorts as text (10 before 4),
                // and AvailableSlots, Created and LastUpdated give null for every lobby and
                // compare equal.
                bool numeric = name[0] == 'N' && name.Length == 2;
                found.Sort((a, b) => (o.Asc ? 1 : -1) * Compare(Field(a, name), Field(b, name), numeric));
            }
            if (found.Count > options.Count) found.RemoveRange(options.Count, found.Count - options.Count);
            return new QueryResponse { Results = found };
        }
    }
}
