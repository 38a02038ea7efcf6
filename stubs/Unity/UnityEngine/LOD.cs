// Stand-in for UnityEngine.LOD: one level of a LODGroup (the screen height it shows down to, and its renderers).
namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }
}
