// Stand-in for UnityEngine.Rendering.Universal.UniversalLightData: the frame's lights.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalLightData : ContextItem
    {
        public override void Reset() { }
    }
}
