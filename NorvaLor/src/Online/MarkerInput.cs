using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>What FriendMarker.Step reads for one frame, gathered by FriendMarkerView.</summary>
    public struct MarkerInput
    {
        public bool roundOn;
        public bool copyShown;
        /// <summary>His head in camera space (z is the depth ahead).</summary>
        public Vector3 headCam;
        /// <summary>The direction to him on the ground, in camera space.</summary>
        public Vector3 toFriendCam;
        /// <summary>His head on the screen, in pixels.</summary>
        public Vector2 headScreen;
        /// <summary>The screen's size in pixels.</summary>
        public Vector2 screen;
        public float metres;
        public string name;
    }
}
