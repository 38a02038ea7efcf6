// Stand-in for UnityEngine.UIVertex: a UI mesh vertex.
namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
    }
}
