// Stand-in for UnityEngine.WaitForEndOfFrame: a coroutine waits for the end of this frame.
namespace UnityEngine
{
    public sealed class WaitForEndOfFrame : YieldInstruction { }
}
