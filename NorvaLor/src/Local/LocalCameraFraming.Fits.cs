using UnityEngine;

namespace NorvaLor.Local
{
    // The rest of LocalCameraFraming: the test the fitting and the Safe flag rest on.
    public sealed partial class LocalCameraFraming
    {
        /// <summary>Every point in front of the camera and inside SafeArea of its viewport.</summary>
        private static bool Fits(Camera camera, Vector3[] points, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 viewport = camera.WorldToViewportPoint(points[i]);
                if (viewport.z <= camera.nearClipPlane || !SafeArea.Contains(new Vector2(viewport.x, viewport.y))) return false;
            }
            return true;
        }
    }
}
