// Stand-in for UnityEngine.Rendering.Volume: a post-processing volume (profile and weight kept; renders nothing).
using UnityEngine;

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
    }
}
