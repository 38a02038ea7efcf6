// Stand-in for UnityEngine.SkinWeights: bones per vertex setting.
namespace UnityEngine
{
    public enum SkinWeights { None = 0, OneBone = 1, TwoBones = 2, FourBones = 4, Unlimited = 255 }
}
