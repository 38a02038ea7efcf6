// Stand-in for Unity.Services.Core.ServicesInitializationState: whether the services have started.
namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }
}
