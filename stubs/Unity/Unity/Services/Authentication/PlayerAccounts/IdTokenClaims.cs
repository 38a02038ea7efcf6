// Stand-in for Unity.Services.Authentication.PlayerAccounts.IdTokenClaims: the signed-in account's claims.
namespace Unity.Services.Authentication.PlayerAccounts
{
    public class IdTokenClaims
    {
        public string Email { get; set; }
        public string Sub { get; set; }
    }
}
