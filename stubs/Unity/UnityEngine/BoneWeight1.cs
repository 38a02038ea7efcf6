// Stand-in for UnityEngine.BoneWeight1: one bone influence of a vertex.
namespace UnityEngine
{
    [System.Serializable]
    public struct BoneWeight1
    {
        public int boneIndex;
        public float weight;
    }
}
