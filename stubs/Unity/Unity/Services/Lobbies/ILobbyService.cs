// Stand-in for Unity.Services.Lobbies.ILobbyService: the lobby calls.
using System.Threading.Tasks;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies
{
    /// <summary>
    /// Lacks the library's join, player and get-lobby calls.
    /// </summary>
    public interface ILobbyService
    {
        Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = null);
        Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null);
        Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options);
        Task DeleteLobbyAsync(string lobbyId);
        Task SendHeartbeatPingAsync(string lobbyId);
    }
}
