// Stand-in for UnityEngine.Rendering.Universal.ScriptableRenderer: a camera's renderer; passes queued on it are kept for the frame and drawn by no one.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRenderer
    {
        readonly List<ScriptableRenderPass> queued = new List<ScriptableRenderPass>();

        public void EnqueuePass(ScriptableRenderPass pass) => queued.Add(pass);
    }
}
