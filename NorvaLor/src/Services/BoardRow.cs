namespace NorvaLor.Services
{
    /// <summary>One player's best run on a board, as ServiceCore keeps and ranks it.</summary>
    public sealed class BoardRow
    {
        public int Rank;
        public string PlayerId = "";
        public int BankedScore;
        public int ElapsedMs;
        public string ReceiptId = "";
    }
}
