// Stand-in for UnityEngine.Canvas: a UI canvas (kept, draws nothing).
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
    }
}
