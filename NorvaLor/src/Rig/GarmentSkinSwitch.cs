using UnityEngine;

namespace NorvaLor.Rig
{
    // Opt-in: with the -skin4 launch argument every skinned renderer, active or not, is set
    // to four bone influences, and so is the quality setting.
    public static class GarmentSkinSwitch
    {
        public static bool Skin4
        {
            get;
            private set;
        }

        /// <summary>
        /// Runs once after the first scene loads; renderers created later keep their own quality.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-skin4") < 0)
            {
                return;
            }
            Skin4 = true;
            int n = 0;
            foreach (SkinnedMeshRenderer r in Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsInactive.Include))
            {
                // n counts only renderers that were not already Bone4.
                if (r.quality != SkinQuality.Bone4)
                {
                    n++;
                }
                r.quality = SkinQuality.Bone4;
            }
            QualitySettings.skinWeights = SkinWeights.FourBones;
            Debug.Log("[Garment] -skin4: " + n + " renderers set from Auto to Bone4, quality skin weights FourBones");
        }
    }
}
