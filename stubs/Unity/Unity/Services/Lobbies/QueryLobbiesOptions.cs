// Stand-in for Unity.Services.Lobbies.QueryLobbiesOptions: a lobby query.
using System.Collections.Generic;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies
{
    /// <summary>
    /// Lacks the library's Skip and continuation token.
    /// </summary>
    public class QueryLobbiesOptions
    {
        public int Count { get; set; } = 10;
        public List<QueryFilter> Filters { get; set; }
        public List<QueryOrder> Order { get; set; }
    }
}
