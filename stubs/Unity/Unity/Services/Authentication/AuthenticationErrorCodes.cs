// Stand-in for Unity.Services.Authentication.AuthenticationErrorCodes: sign-in error codes.
namespace Unity.Services.Authentication
{
    /// <summary>
    /// Holds only five of the library's error codes.
    /// </summary>
    public static class AuthenticationErrorCodes
    {
        public const int ClientInvalidUserState = 10000;
        public const int ClientNoActiveSession = 10001;
        public const int InvalidParameters = 10002;
        public const int AccountAlreadyLinked = 10003;
        public const int InvalidSessionToken = 10007;
    }
}
