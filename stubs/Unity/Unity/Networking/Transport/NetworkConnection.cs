// Stand-in for Unity.Networking.Transport.NetworkConnection: a connection of a NetworkDriver.
namespace Unity.Networking.Transport
{
    public struct NetworkConnection
    {
    }
}
