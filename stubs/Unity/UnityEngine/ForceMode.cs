// Stand-in for UnityEngine.ForceMode: how AddForce applies.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
}
