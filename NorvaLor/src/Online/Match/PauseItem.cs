namespace NorvaLor.Online.Match
{
    /// <summary>The pause menu's items (RoundFlow.PauseItems).</summary>
    public enum PauseItem
    {
        Resume,
        GiveUp,
        Leave
    }
}
