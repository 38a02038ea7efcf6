// Stand-in for UnityEngine.Rendering.Universal.ScriptableRendererData: URP renderer data, kept.
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRendererData : ScriptableObject
    {
    }
}
