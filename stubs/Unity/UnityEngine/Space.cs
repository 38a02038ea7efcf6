// Stand-in for UnityEngine.Space: world or local axes for Transform.Rotate and Translate.
namespace UnityEngine
{
    public enum Space { World, Self }
}
