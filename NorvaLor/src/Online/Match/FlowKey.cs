namespace NorvaLor.Online.Match
{
    /// <summary>The keys a round's flow answers to.</summary>
    public enum FlowKey
    {
        Confirm,
        Back,
        Pause,
        Up,
        Down,
        Ready,
        Start,
        HoldLeave,
        Restart,
        ToggleReady,
    }
}
