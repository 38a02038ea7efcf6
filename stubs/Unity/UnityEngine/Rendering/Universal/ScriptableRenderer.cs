// Stand-in for UnityEngine.Rendering.Universal.ScriptableRenderer: a camera's renderer: passes enqueued for the frame (kept, run by no one).
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRenderer
    {
        internal readonly List<ScriptableRenderPass> m_Passes = new List<ScriptableRenderPass>();
        public void EnqueuePass(ScriptableRenderPass pass) => m_Passes.Add(pass);
    }
}
