// Stand-in for UnityEngine.Rendering.Universal.UniversalAdditionalCameraData: URP settings of a camera, kept.
using UnityEngine;

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
    }
}
