// Stand-in for Unity.Services.Authentication.PlayerAccounts.PlayerAccountService: Unity Player Accounts sign-in (signs a local account in; opens no browser).
namespace Unity.Services.Authentication.PlayerAccounts
{
    public class PlayerAccountService
    {
    }
}
