// Stand-in for UnityEngine.Rendering.Universal.CameraExtensions: a camera's URP data (added when missing).
namespace UnityEngine.Rendering.Universal
{
    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
