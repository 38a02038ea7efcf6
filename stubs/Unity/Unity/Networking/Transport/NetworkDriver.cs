// Stand-in for Unity.Networking.Transport.NetworkDriver: a transport driver over UDP on loopback.
namespace Unity.Networking.Transport
{
    public struct NetworkDriver
    {
    }
}
