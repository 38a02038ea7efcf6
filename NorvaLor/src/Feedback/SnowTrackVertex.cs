using System.Runtime.InteropServices;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>One track vertex, field for field the mesh's vertex layout (SnowTrack.Awake): position, normal, tangent, colour, uv, and the trench and lips terms in uv1 and uv2.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SnowTrackVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector2 uv;
        public Vector4 trench;
        public Vector4 lips;
    }
}
