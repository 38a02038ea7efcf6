// Stand-in for Unity.Services.Core.UnityServices: starts the local stand-in services (nothing to reach: they live on this machine).
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync() => InitializeAsync(new InitializationOptions());
        public static Task InitializeAsync(InitializationOptions options)
        {
            State = ServicesInitializationState.Initializing;
            Authentication.AuthenticationService.UseProfile(options.m_Profile);
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}
