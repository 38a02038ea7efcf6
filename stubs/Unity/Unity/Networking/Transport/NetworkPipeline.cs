// Stand-in for Unity.Networking.Transport.NetworkPipeline: a pipeline of a NetworkDriver.
namespace Unity.Networking.Transport
{
    public struct NetworkPipeline
    {
    }
}
