using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Local {
/// <summary>Samples a local rider's motion and adds the results showcase once a run ends without a bail.</summary>
public sealed class LocalRigInput : MonoBehaviour, IRigInputSource {
    public RiderMotionSampler sampler; public RunManager run; float resultsClock;
    public RigInput Sample(float dt) {
        var input = sampler.Sample(dt);
        bool showcasing = run.Mode == RunMode.Results && !run.BailedThisRun;
        // The clock restarts at 0 whenever the showcase stops, and a negative dt adds nothing.
        resultsClock = showcasing ? resultsClock + Mathf.Max(0, dt) : 0;
        input.showcase = showcasing ? 2 : 0; input.showcaseTime = resultsClock;
        // The mood is 1 for a showcasing run that made the train, otherwise 0.
        input.showcaseMood = !showcasing ? 0 : run.BailedThisRun ? -1 : run.MadeTrain ? 1 : 0;
        return input;
    }
}
}
