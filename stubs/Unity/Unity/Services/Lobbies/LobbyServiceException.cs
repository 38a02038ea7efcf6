// Stand-in for Unity.Services.Lobbies.LobbyServiceException: a lobby call that failed.
using Unity.Services.Core;

namespace Unity.Services.Lobbies
{
    public class LobbyServiceException : RequestFailedException
    {
        public LobbyServiceException(int errorCode, string message) : base(errorCode, message) { }
    }
}
