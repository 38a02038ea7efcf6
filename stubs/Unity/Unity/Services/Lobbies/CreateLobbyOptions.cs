// Stand-in for Unity.Services.Lobbies.CreateLobbyOptions: how a lobby is made.
using System.Collections.Generic;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies
{
    public class CreateLobbyOptions
    {
        public bool? IsPrivate { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
    }
}
