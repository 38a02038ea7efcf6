// Stand-in for UnityEngine.Rendering.Universal.RenderPassEvent: when a render pass runs.
namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// URP itself defines more events than these, such as AfterRenderingSkybox.
    /// </summary>
    public enum RenderPassEvent { BeforeRendering = 0, BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingSkybox = 350, BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550, AfterRenderingPostProcessing = 600, AfterRendering = 1000 }
}
