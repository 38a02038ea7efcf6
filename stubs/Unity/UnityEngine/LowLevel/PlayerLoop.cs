// Stand-in for UnityEngine.LowLevel.PlayerLoop: the player loop's systems (kept; the stand-in runs its own loop).
namespace UnityEngine.LowLevel
{
    public static class PlayerLoop
    {

    }
}
