/*
 * Nine rider states; Ground, Riding and Carving alias Grounded, and Press aliases Buttering, so
 * they compare equal.
 */
namespace NorvaLor.Rig
{
    /// <summary>
    /// 状态机 9 态。
    /// </summary>
    public enum RigState
    {
        Grounded,
        Airborne,
        Grinding,
        Buttering,
        Bailed,
        Tumbling,
        Regaining,
        GettingUp,
        Repositioning,
        Ground = Grounded, Riding = Grounded, Carving = Grounded, Press = Buttering,
    }
}
