// Stand-in for UnityEngine.Rendering.LensFlareComponentSRP: a lens flare (kept, drawn by no one).
using UnityEngine;

namespace UnityEngine.Rendering
{
    public class LensFlareComponentSRP : Behaviour
    {
    }
}
