// Stand-in for Unity.Services.Lobbies.Models.QueryOrder: the order of a lobby query.
namespace Unity.Services.Lobbies.Models
{
    public class QueryOrder
    {
        public enum FieldOptions { AvailableSlots = 0, MaxPlayers, Name, Created, LastUpdated, N1, N2, N3, N4, N5, S1, S2, S3, S4, S5 }

        public bool Asc { get; }
        public FieldOptions Field { get; }
        public QueryOrder(bool asc, FieldOptions field) { Asc = asc; Field = field; }
    }
}
