// Stand-in for UnityEngine.BoneWeight: up to four bone influences of a vertex.
namespace UnityEngine
{
    [System.Serializable]
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }
}
