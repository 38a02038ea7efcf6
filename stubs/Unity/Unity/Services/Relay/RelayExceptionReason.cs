// Stand-in for Unity.Services.Relay.RelayExceptionReason: why a relay call failed.
namespace Unity.Services.Relay
{
    public enum RelayExceptionReason { Unknown }
}
