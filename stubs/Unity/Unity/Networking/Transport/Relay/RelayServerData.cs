// Stand-in for Unity.Networking.Transport.Relay.RelayServerData: where a relay allocation is reached (here: a loopback endpoint).
namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {

    }
}
