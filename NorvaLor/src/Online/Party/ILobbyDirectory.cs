using System.Threading.Tasks;

namespace NorvaLor.Online.Party
{
    /// <summary>Where parties list their join code and find others with free seats.</summary>
    public interface ILobbyDirectory
    {
        bool Listed { get; }
        Task<LobbyListing[]> Find(int seats);
        Task List(string join, int riders, int free);
        Task Unlist();
        void Tick(float now);
    }
}
