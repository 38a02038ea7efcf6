namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// The points of one rig step where form extensions run, in the order the rig reaches them.
    /// A flag set, so an extension names every stage it runs at.
    /// </summary>
    [System.Flags]
    public enum FormStage
    {
        None = 0,
        BeforeSignals = 1,
        AfterSignals = 2,
        AfterPoseBlend = 4,
        BodySmoothing = 8,
        AfterBodySmoothing = 16,
        BeforePelvis = 32,
        ArmGoals = 64,
        AfterSolve = 128,
    }
}
