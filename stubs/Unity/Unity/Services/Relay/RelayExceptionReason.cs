// Stand-in for Unity.Services.Relay.RelayExceptionReason: why a relay call failed.
namespace Unity.Services.Relay
{
    public enum RelayExceptionReason { Unknown, BadGateway, ServiceUnavailable, NetworkError, RequestTimeOut, GatewayTimeout, InvalidRequest, BadRequest, AllocationNotFound, JoinCodeNotFound, EntityNotFound, Conflict, Unauthorized, NoSuitableRelay, PaymentRequired, Forbidden, TooManyRequests, UnavailableForLegalReasons, RegionNotFound }
}
