// Stand-in for UnityEngine.MeshFilter: the mesh of an object.
namespace UnityEngine
{
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }
}
