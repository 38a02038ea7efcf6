// Stand-in for UnityEngine.Camera: a camera: its settings and projection math (viewport, screen, rays) kept real; Render draws nothing: a target texture is cleared to the background color.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Pixel sizes come from the target texture, or from the screen when there is none.
    /// scaledPixelWidth and scaledPixelHeight just repeat pixelWidth and pixelHeight, whereas Unity
    /// scales them by the dynamic resolution factor.
    /// </summary>
    public class Camera : Behaviour
    {
        internal static readonly List<Camera> cameras = new List<Camera>();
        float m_Aspect = -1f;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float depth { get; set; }
    public bool postProcessEnabled { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;

        public int pixelWidth => Mathf.RoundToInt((targetTexture != null ? targetTexture.width : Screen.width) * rect.width);
        public int pixelHeight => Mathf.RoundToInt((targetTexture != null ? targetTexture.height : Screen.height) * rect.height);
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
            set => m_Aspect = value;
        }
        public void ResetAspect() => m_Aspect = -1f;

        internal override void StandInAdded() => cameras.Add(this);
        internal override void StandInDestroyed() => cameras.Remove(this);

        public static Camera main
        {
            get
            {
                foreach (Camera c in cameras) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera[] allCameras => cameras.FindAll(c => c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => cameras.FindAll(c => c.isActiveAndEnabled).Count;
        public static int GetAllCameras(Camera[] cameras)
        {
            Camera[] all = allCameras;
            int n = System.Math.Min(all.Length, cameras.Length);
            System.Array.Copy(all, cameras, n);
            return n;
        }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; rect = other.rect;
            targetTexture = other.targetTexture; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            cullingMask = other.cullingMask; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; depth = other.depth;
            m_Aspect = other.m_Aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // Draws nothing: the target is left as cleared.
        public void Render()
        {
            UnityEngine.Rendering.RenderPipelineManager.Begin(this);
        if (targetTexture != null && clearFlags != CameraClearFlags.Nothing && clearFlags != CameraClearFlags.Depth) targetTexture.Fill(backgroundColor);
        UnityEngine.Rendering.RenderPipelineManager.End(this);
        }

        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = ToCamera(position);
            float x, y;
            if (orthographic) { x = p.x / (orthographicSize * aspect); y = p.y / orthographicSize; }
            else
            {
                float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                float z = System.Math.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
                x = p.x / (z * t * aspect); y = p.y / (z * t);
            }
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
            return new Vector3((rect.x + v.x * rect.width) * w, (rect.y + v.y * rect.height) * h, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float x = position.x * 2f - 1f, y = position.y * 2f - 1f;
            Vector3 local;
            if (orthographic) local = new Vector3(x * orthographicSize * aspect, y * orthographicSize, position.z);
            else
            {
                float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                local = new Vector3(x * t * aspect * position.z, y * t * position.z, position.z);
            }
            return transform.position + transform.rotation * local;
        }
        public Ray ViewportPointToRay(Vector3 position)
        {
            if (orthographic)
            {
                Vector3 o = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
                return new Ray(o, transform.forward);
            }
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            return new Ray(near, near - transform.position);
        }
    }
}
