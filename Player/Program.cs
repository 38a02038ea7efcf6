// The start: a console program that does Unity's part. It runs the engine stand-in's player loop over
// the game's assemblies and, between BeforeSceneLoad and AfterSceneLoad, builds the first scene in code
// (the scene file is not written). Command-line flags pass through to Environment.GetCommandLineArgs.
using System.Reflection;

namespace NorvaLor.Player
{
    static class Program
    {
        static readonly string[] Parts =
        {
            "NorvaLor", "NorvaLorOnlineMatchNetRelay", "NorvaLorScenery", "NorvaLorRiveUI",
            "NorvaLorServices", "NorvaLorDresser", "NorvaLorLocal",
        };

        static int Main(string[] args)
        {
            var assemblies = new Assembly[Parts.Length];
            for (int i = 0; i < Parts.Length; i++) assemblies[i] = Assembly.Load(Parts[i]);
            return UnityEngine.StandIn.PlayerLoopRunner.Run(assemblies, FirstScene.Build);
        }
    }
}
