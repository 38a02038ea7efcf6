// Stand-in for UnityEngine.Rendering.Universal.RenderingUtils: URP helpers (nothing is drawn).
namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Both return default settings with no pass or sorting, unlike URP.
    /// </summary>
    public static class RenderingUtils
    {
        public static DrawingSettings CreateDrawingSettings(ShaderTagId shaderTagId, UniversalRenderingData renderingData, UniversalCameraData cameraData, UniversalLightData lightData, SortingCriteria sortingCriteria) => new DrawingSettings();
        public static DrawingSettings CreateDrawingSettings(System.Collections.Generic.List<ShaderTagId> shaderTagIdList, UniversalRenderingData renderingData, UniversalCameraData cameraData, UniversalLightData lightData, SortingCriteria sortingCriteria) => new DrawingSettings();
    }
}
