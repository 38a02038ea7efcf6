// Stand-in for UnityEngine.PhysicsMaterialCombine: how two colliders combine friction and bounce.
namespace UnityEngine
{
    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }
}
