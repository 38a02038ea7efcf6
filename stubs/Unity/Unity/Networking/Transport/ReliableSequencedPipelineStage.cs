// Stand-in for Unity.Networking.Transport.ReliableSequencedPipelineStage: messages arrive all and in order (resent until acknowledged).
namespace Unity.Networking.Transport
{
    public struct ReliableSequencedPipelineStage
    {
    }
}
