// Stand-in for Unity.Networking.Transport.Utilities.ReliableUtility: reliable pipeline parameters.
namespace Unity.Networking.Transport.Utilities
{
    public static class ReliableUtility
    {

    }
}
