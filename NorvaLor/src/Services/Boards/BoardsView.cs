namespace NorvaLor.Services.Boards
{
    /// <summary>The views BoardsCache fetches, each on its own path and cadence.</summary>
    public enum BoardsView { Home, Week, AllTime, Friends, Feed }
}
