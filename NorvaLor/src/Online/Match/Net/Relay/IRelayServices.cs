using System.Threading.Tasks;

namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>The online service a relay transport signs in to and gets its rooms from; a failure throws RelayCallException.</summary>
    public interface IRelayServices
    {
        Task SignInAsync(string profile);
        Task<RelayGrant> HostAsync(int maxConnections);
        Task<RelayGrant> JoinAsync(string joinCode);
    }
}
