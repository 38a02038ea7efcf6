// Stand-in for Unity.Services.Core.CommonErrorCodes: error codes shared by the services.
namespace Unity.Services.Core
{
    /// <summary>
    /// Holds only some of the library's shared error codes.
    /// </summary>
    public static class CommonErrorCodes
    {
        public const int Unknown = 0;
        public const int TransportError = 1;
        public const int Timeout = 2;
        public const int ServiceUnavailable = 3;
        public const int TooManyRequests = 50;
        public const int InvalidToken = 51;
        public const int Forbidden = 53;
        public const int NotFound = 54;
        public const int InvalidRequest = 55;
        public const int ProjectPolicyAccessDenied = 57;
    }
}
