// Stand-in for UnityEngine.LayerMask: a bit mask of layers. Layer names: Unity's built-in ones and the
// project's (6 Ground, 7 Rider, 8 RailIntent, 9 Finish).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;

        /// <summary>
        /// Layer names are fixed here, while Unity takes them from the project's Tags and Layers
        /// settings.
        /// </summary>
        static readonly string[] names = BuildNames();
        static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[6] = "Ground"; n[7] = "Rider"; n[8] = "RailIntent"; n[9] = "Finish";
            return n;
        }

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
