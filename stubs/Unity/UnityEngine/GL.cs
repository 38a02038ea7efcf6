// Stand-in for UnityEngine.GL: immediate-mode drawing (draws nothing; Clear clears the active render texture).
namespace UnityEngine
{
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;
        public const int LINES = 1;

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix() { }
    public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Vertex(Vector3 v) { }
        public static void TexCoord2(float x, float y) { }
        public static void TexCoord(Vector3 v) { }
        public static void Color(Color c) { }
        /// <summary>
        /// Returns proj unchanged in this stub; Unity adapts it to the graphics API's clip-space
        /// rules, such as depth range and flipping when rendering into a texture.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
