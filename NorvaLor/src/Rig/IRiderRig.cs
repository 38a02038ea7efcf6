using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// A rider rig the lab and the probes drive: bind it, hand it a pose library and an input
    /// source, then step it by hand with ManualStep set.
    /// </summary>
    public interface IRiderRig
    {
        Transform CharacterRoot { get; }
        Transform BoardRoot { get; }
        RigMetrics Metrics { get; }
        bool ManualStep { get; set; }
        bool Bind(out string error);
        void SetLibrary(PoseLibrary lib);
        void SetInputSource(IRigInputSource src);
        void ForcePose(string poseName);
        void ResetState();
        void Simulate(float dt);
    }
}
