// Stand-in for Unity.Services.Lobbies.UpdateLobbyOptions: what a lobby update changes.
using System.Collections.Generic;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies
{
    public class UpdateLobbyOptions
    {
        public Dictionary<string, DataObject> Data { get; set; }
    }
}
