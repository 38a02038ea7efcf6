// Stand-in for UnityEngine.Animator: an animator (no avatar here: not humanoid, no bones).
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public bool isHuman => false;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }
}
