// Stand-in for UnityEngine.UI.VertexHelper: a UI mesh being built: vertices and triangles kept.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();
        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }
        public void AddVert(UIVertex v) => m_Verts.Add(v);
        /// <summary>
        /// The normal stays zero here; Unity fills in a default back-facing normal.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => m_Verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
    }
}
