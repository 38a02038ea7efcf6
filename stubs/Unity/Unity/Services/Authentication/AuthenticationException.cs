// Stand-in for Unity.Services.Authentication.AuthenticationException: a sign-in that failed, with its error code.
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message) : base(errorCode, message) { }
    }
}
