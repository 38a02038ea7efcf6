// Stand-in for UnityEngine.LowLevel.PlayerLoopSystem: a system of the player loop with its subsystems.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }
}
