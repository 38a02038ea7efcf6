// Stand-in for UnityEngine.LineRenderer: a line strip (positions kept, drawn by no one).
namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];
        public int positionCount { get => m_Positions.Length; set => System.Array.Resize(ref m_Positions, value); }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
    }
}
