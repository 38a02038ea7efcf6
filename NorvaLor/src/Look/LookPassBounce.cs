using UnityEngine;

namespace NorvaLor.Look
{
    /// <summary>bounce: bounced (Global Illumination) light.
    ///
    /// URP's Surface Cache GI is compiled out of this build (the scripting define
    /// SURFACE_CACHE is not set), so switching it on only logs that; switching it
    /// off restores what was changed.
    /// </summary>
    public sealed class LookPassBounce : LookPass
    {
        public const string Unavailable = "URP's Surface Cache GI is compiled out of this URP (scripting define SURFACE_CACHE not set): nothing to switch on";

        public override string Key { get { return "bounce"; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() { LookPasses.Register(new LookPassBounce()); }

        public override void Set(bool on, LookPassContext context)
        {
            // Switching on only logs and changes nothing, so Undo records nothing.
            if (on) { Debug.Log("[LookPass] bounce: " + Unavailable); return; }
            // Off restores whatever Undo holds, which this pass's own Set never adds to.
            Undo.Restore();
        }
    }
}
