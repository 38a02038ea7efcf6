/*
 * Holds one serializable camera shot: its kind, eye and aim points, field of view, focus and room.
 */
using UnityEngine;

namespace NorvaLor.Station
{
    [System.Serializable]
    public struct StationShot
    {
        public StationShotKind kind;
        public Vector3 eye, aim;
        public float fieldOfView, focus, room;
    }

    public enum StationShotKind
    {
        Main = 0, Board = 1, Booth = 2, Train = 3
    }
}
