// Stand-in for Unity.Services.Core.UnityServices: Unity Gaming Services start (a local stand-in).
namespace Unity.Services.Core
{
    public static class UnityServices
    {

    }
}
