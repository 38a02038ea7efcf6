// The rider's rig, as the scene held it: a RiderRig (with its BoardRig and SpringChains, reading the ride
// through a RiderMotionSampler) over a blank placeholder skeleton that carries the bone names the rig binds,
// at the mannequin rest of RigSkeleton.FillMannequinRest, a placeholder board with its centre, nose and tail
// bones, a two-bone hood chain, and the chains.json text the scene baked into SpringChains (no garment
// chains named).
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Player
{
    static partial class FirstScene
    {
        const string ChainsJson = "{ \"version\": 3, \"chains\": [] }";

        static partial void AddRig()
        {
            GameObject rider = GameObject.Find("Rider") ?? new GameObject("Rider");
            // Built inactive so every field is set before Awake, as a scene load does.
            var go = new GameObject("RiderRig");
            go.SetActive(false);
            go.transform.SetParent(rider.transform, false);

            var rest = new Vector3[RigSkeleton.BoneCount];
            RigSkeleton.FillMannequinRest(rest);
            var character = new GameObject("Character").transform;
            character.SetParent(go.transform, false);
            var bones = new Transform[RigSkeleton.BoneCount];
            for (int i = 0; i < bones.Length; i++) bones[i] = new GameObject(RigSkeleton.BoneNames[i]).transform;
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].SetParent(i == 0 ? character : bones[ParentOf(i)], false);
                bones[i].position = character.TransformPoint(rest[i]);
            }
            Transform hood = Bone("Sec_Hood_01", bones[RigSkeleton.Neck], character.TransformPoint(new Vector3(0f, 1.46f, -0.11f)));
            Bone("Sec_Hood_02", hood, character.TransformPoint(new Vector3(0f, 1.62f, -0.13f)));

            // Regular stance: the nose points to the rider's left.
            var boardRoot = new GameObject("Board").transform;
            boardRoot.SetParent(go.transform, false);
            boardRoot.localRotation = Quaternion.Euler(0f, -90f, 0f);
            Transform center = Bone("Board_Center", boardRoot, boardRoot.position);
            Bone("Board_Nose", center, boardRoot.TransformPoint(new Vector3(0f, 0f, 0.42f)));
            Bone("Board_Tail", center, boardRoot.TransformPoint(new Vector3(0f, 0f, -0.42f)));
            var board = boardRoot.gameObject.AddComponent<BoardRig>();
            board.boardRoot = boardRoot;

            var springs = go.AddComponent<SpringChains>();
            springs.skeletonRoot = character;
            springs.garmentJson = ChainsJson;
            // The rig reads the ride through the sampler, which finds the rider's RiderController above it.
            var sampler = go.AddComponent<RiderMotionSampler>();
            var rig = go.AddComponent<RiderRig>();
            rig.inputSource = sampler;
            rig.characterRoot = character;
            rig.board = board;
            rig.springs = springs;
            go.SetActive(true);
        }

        static Transform Bone(string name, Transform parent, Vector3 position)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.position = position;
            return t;
        }

        // The placeholder's hierarchy: the spine up from Hips, arms from UpperChest, legs from Hips,
        // fingers from their hand.
        static int ParentOf(int i)
        {
            if (i <= RigSkeleton.Head) return i - 1;
            for (int s = 0; s < 2; s++)
            {
                bool left = s == 0;
                for (int p = RigSkeleton.Shoulder; p <= RigSkeleton.Toes; p++)
                {
                    if (RigSkeleton.SideBone(p, left) != i) continue;
                    if (p == RigSkeleton.Shoulder) return RigSkeleton.UpperChest;
                    if (p == RigSkeleton.UpperLeg) return RigSkeleton.Hips;
                    return i - 1;
                }
                for (int f = 0; f < RigSkeleton.FingerCount; f++)
                    for (int j = 1; j <= RigSkeleton.FingerJoints; j++)
                        if (RigSkeleton.FingerBone(f, j, left) == i)
                            return j == 1 ? RigSkeleton.SideBone(RigSkeleton.Hand, left) : i - 1;
            }
            return RigSkeleton.Hips;
        }
    }
}
