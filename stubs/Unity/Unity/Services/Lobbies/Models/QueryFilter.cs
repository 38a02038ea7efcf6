// Stand-in for Unity.Services.Lobbies.Models.QueryFilter: a filter of a lobby query on an indexed field.
namespace Unity.Services.Lobbies.Models
{
    public class QueryFilter
    {
        public enum FieldOptions { AvailableSlots = 0, MaxPlayers, Name, N1, N2, N3, N4, N5, S1, S2, S3, S4, S5 }
        public enum OpOptions { CONTAINS, EQ, NE, LT, LE, GT, GE }

        public FieldOptions Field { get; }
        public string Value { get; }
        public OpOptions Op { get; }
        public QueryFilter(FieldOptions field, string value, OpOptions op) { Field = field; Value = value; Op = op; }
    }
}
