// Stand-in for UnityEngine.Rendering.Universal.ScriptableRendererFeature: a URP renderer feature (adds passes; nothing renders them).
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRendererFeature : ScriptableObject
    {
    }
}
