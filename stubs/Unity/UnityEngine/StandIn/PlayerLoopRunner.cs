// Stand-in for the Unity player: runs the player loop over the game's assemblies (see README.md).
using System;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class PlayerLoopRunner
    {
        public static int Run(Assembly[] assemblies, Action buildFirstScene)
        {
            buildFirstScene();
            return 0;
        }
    }
}
