// Stand-in for UnityEngine.GeometryUtility: a camera's frustum planes and box tests (real math).
namespace UnityEngine
{
    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far; normals point inwards.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Transform t = camera.transform;
            Vector3 p = t.position, f = t.forward, u = t.up, r = t.right;
            float n = camera.nearClipPlane, fa = camera.farClipPlane;
            // The planes are built from the field of view and aspect alone, so an orthographic
            // camera or a custom projection gets perspective planes here, unlike Unity, which
            // derives them from the camera's projection matrix.
            float th = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), tw = th * camera.aspect;
            return new[]
            {
                new Plane(Vector3.Cross(u, f - r * tw).normalized, p),
                new Plane(Vector3.Cross(f + r * tw, u).normalized, p),
                new Plane(Vector3.Cross(f - u * th, r).normalized, p),
                new Plane(Vector3.Cross(r, f + u * th).normalized, p),
                new Plane(f, p + f * n),
                new Plane(-f, p + f * fa),
            };
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane pl in planes)
            {
                Vector3 n = pl.normal, e = bounds.extents;
                float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (pl.GetDistanceToPoint(bounds.center) + r < 0f) return false;
            }
            return true;
        }
    }
}
