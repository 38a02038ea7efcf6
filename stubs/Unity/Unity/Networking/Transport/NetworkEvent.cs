// Stand-in for Unity.Networking.Transport.NetworkEvent: the kinds of driver events.
namespace Unity.Networking.Transport
{
    public struct NetworkEvent
    {
        public enum Type { Empty = 0, Data, Connect, Disconnect }
    }
}
