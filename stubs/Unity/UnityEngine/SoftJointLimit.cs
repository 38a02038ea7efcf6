// Stand-in for UnityEngine.SoftJointLimit: a joint's angle or distance limit.
namespace UnityEngine
{
    public struct SoftJointLimit
    {
        public float limit { get; set; }
        public float bounciness { get; set; }
    }
}
