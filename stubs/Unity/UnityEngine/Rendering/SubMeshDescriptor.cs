// Stand-in for UnityEngine.Rendering.SubMeshDescriptor: a range of a mesh's index buffer.
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Lacks Unity's firstVertex and vertexCount; the constructor otherwise matches.
    /// </summary>
    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; bounds = new Bounds();
        }
    }
}
