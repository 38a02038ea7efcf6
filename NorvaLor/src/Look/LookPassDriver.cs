// LookPassDriver.cs - the look passes' frame: -lookPass's passes switched on at the first Start, then every pass that is
// on ticked once a frame.
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Look;

/// <summary>Switches -lookPass's passes on at its Start (before LookDefaultsStarter, order 5) and ticks the passes that are on.</summary>
[DefaultExecutionOrder(0)]
public sealed class LookPassDriver : MonoBehaviour
{
    /// <summary>-lookPass's names; null when the command line does not pick.</summary>
    internal List<string> keys;

    void Start()
    {
        if (keys != null) LookPasses.Set(keys);
    }

    void LateUpdate() => LookPasses.Tick();
}
