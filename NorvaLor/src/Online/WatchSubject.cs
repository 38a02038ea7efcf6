namespace NorvaLor.Online
{
    /// <summary>Who the watch camera holds on.</summary>
    public enum WatchSubject
    {
        Me,
        Friend
    }
}
