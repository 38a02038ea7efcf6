// Stand-in for UnityEngine.Rendering.SortingCriteria: renderer sort orders.
namespace UnityEngine.Rendering
{
    public enum SortingCriteria { None = 0, SortingLayer = 1, RenderQueue = 2, BackToFront = 4, QuantizedFrontToBack = 8, CommonOpaque = 59, CommonTransparent = 23 }
}
