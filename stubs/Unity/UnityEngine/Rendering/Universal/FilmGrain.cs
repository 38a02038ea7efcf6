// Stand-in for UnityEngine.Rendering.Universal.FilmGrain: URP film grain settings on a volume (kept, applied by no one).
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class FilmGrain : VolumeComponent
    {
    }
}
