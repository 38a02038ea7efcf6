// Stand-in for the relay allocations' ToRelayServerData: where the transport reaches the allocation (here: the host's socket on this machine).
using Unity.Networking.Transport.Relay;

namespace Unity.Services.Relay.Models
{
    public static class RelayServerDataExtensions
    {
        public static RelayServerData ToRelayServerData(this Allocation allocation, string connectionType) =>
            new RelayServerData(allocation.AllocationId, true, connectionType);
        public static RelayServerData ToRelayServerData(this JoinAllocation allocation, string connectionType) =>
            new RelayServerData(allocation.HostAllocationId, false, connectionType);
    }
}
