namespace NorvaLor
{
    /// <summary>The controls the key rows name. ControlKeys.Rows is indexed by this, so the order
    /// is the rows' order.</summary>
    public enum ControlAction
    {
        Pause, Restart, Confirm, Cancel, Controls, HideHud,
        Steer, Brake, Pop, Grab, Rail, Butter, Push, Trick, Recenter, Navigate, Station,
    }
}
