// Stand-in for Unity.Services.Lobbies.Models.QueryResponse: the lobbies a query found.
using System.Collections.Generic;

namespace Unity.Services.Lobbies.Models
{
    public class QueryResponse
    {
        public List<Lobby> Results { get; set; } = new List<Lobby>();
    }
}
