// Stand-in for UnityEngine.HumanBodyBones: humanoid bone names.
namespace UnityEngine
{
    /// <summary>
    /// Unity's finger bones and LastBone are absent here; UpperChest keeps Unity's value 54.
    /// </summary>
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54 }
}
