// Stand-in for Unity.Networking.Transport.Relay.RelayConnectionStatus: the state of a driver's relay link.
namespace Unity.Networking.Transport.Relay
{
    public enum RelayConnectionStatus { NotUsingRelay, NotEstablished, Established, AllocationInvalid }
}
