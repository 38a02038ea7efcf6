namespace NorvaLor
{
    /// <summary>What one RailMotor.Tick came to: slide on, blocked, off the end, or popped off.</summary>
    public enum RailTickResult { Continue, Blocked, ExitEnd, ExitPop }
}
