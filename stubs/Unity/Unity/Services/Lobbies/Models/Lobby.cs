// Stand-in for Unity.Services.Lobbies.Models.Lobby: a listed lobby.
using System.Collections.Generic;

namespace Unity.Services.Lobbies.Models
{
    /// <summary>
    /// Has no Players, slots, join code or timestamps.
    /// </summary>
    public class Lobby
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public string HostId { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
    }
}
