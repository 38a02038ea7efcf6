namespace NorvaLor.Services.Boards
{
    /// <summary>What the boards can show: waiting for an answer, answered, answered for a guest, or no answer.</summary>
    public enum BoardsState { Loading, Ok, Guest, Offline }
}
