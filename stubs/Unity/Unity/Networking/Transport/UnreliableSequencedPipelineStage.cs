// Stand-in for Unity.Networking.Transport.UnreliableSequencedPipelineStage: messages older than one already delivered are dropped.
namespace Unity.Networking.Transport
{
    public struct UnreliableSequencedPipelineStage
    {
    }
}
