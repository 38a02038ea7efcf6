// Stand-in for UnityEngine.LOD: a level of detail: its screen height and renderers.
namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; fadeTransitionWidth = 0f; this.renderers = renderers; }
    }
}
