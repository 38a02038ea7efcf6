using NorvaLor.Feedback.Powder;
using UnityEngine;

namespace NorvaLor.Look
{
    /// <summary>
    /// The work lamp control (unity.md 56.31): the shared cone lamps the runners advance by,
    /// on or off as a look pass, with the three numbers as the PLAYER set them in the
    /// inspector (WorkLamps.Day/DayNumbers, unity.md 56.4 — the cuboid light's mechanism, the
    /// dedicated display arc's mechanism no longer serving it, unity.md 56.27). Day at
    /// 40/32/80 is what these lamps always were; Night gives the numbers their own vocabulary
    /// in LookPassNight (explicit mode only, 56.27's slot, refined: the shared set STANDS at
    /// night too, so a lamp ON through work sessions fronts the runner then as well it did in
    /// the day — the day's drove-OFF-kills-and-ON-resurrects contract of 56.4/56.25 no longer
    /// holds at night). Off (the default) is the fixtures-only picture, canvases on the GPU
    /// path now (56.27). OFF directly KILLS the lamps and their marks: the arm parked them
    /// off-scene and the next ON resurrected the player's choice (unity.md 56.25).
    /// </summary>
    public sealed class LookPassWorkLamp : LookPass
    {
        /// <summary>
        /// LookSwitches.Keys never yields "worklamp", so the Looks panel does not drive this pass.
        /// </summary>
        public override string Key { get { return "worklamp"; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() { LookPasses.Register(new LookPassWorkLamp()); }

        public override void Set(bool on, LookPassContext c)
        {
            // Day follows the switch every call. OFF leaves DayNumbers at their last values.
            WorkLamps.Day = on;
            // Order is intensity, range, angle: 40/32/80 when the player set nothing.
            if (on) WorkLamps.DayNumbers = new Vector3(
                c.Number("worklamp.intensity", 40f), c.Number("worklamp.range", 32f),
                c.Number("worklamp.angle", 80f));
            // Shared numbers change with no internal set (Look FLAW): the re-set is the
            // one sync the class needs.
            WorkLamps.Refresh();
        }
    }
}
