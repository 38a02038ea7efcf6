// Stand-in for Unity.Services.Authentication.AuthenticationService: sign-in (a local guest).
namespace Unity.Services.Authentication
{
    public class AuthenticationService
    {

    }
}
