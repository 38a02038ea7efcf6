// Stand-in for UnityEngine.Rendering.LensFlareDataSRP: lens flare data, kept.
using UnityEngine;

namespace UnityEngine.Rendering
{
    public class LensFlareDataSRP : ScriptableObject
    {
    }
}
