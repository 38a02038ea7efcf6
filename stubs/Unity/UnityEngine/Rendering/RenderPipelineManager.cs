// Stand-in for UnityEngine.Rendering.RenderPipelineManager: camera rendering events (a Camera.Render raises them; nothing is drawn).
using System;

namespace UnityEngine.Rendering
{
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        internal static void Begin(Camera c) => beginCameraRendering?.Invoke(new ScriptableRenderContext(), c);
        internal static void End(Camera c) => endCameraRendering?.Invoke(new ScriptableRenderContext(), c);
    }
}
