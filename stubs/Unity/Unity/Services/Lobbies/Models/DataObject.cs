// Stand-in for Unity.Services.Lobbies.Models.DataObject: a lobby data value, with its visibility and the index it is filtered by.
namespace Unity.Services.Lobbies.Models
{
    public class DataObject
    {
        public enum VisibilityOptions { Public = 1, Member = 2, Private = 3 }
        public enum IndexOptions { N1 = 1, N2, N3, N4, N5, S1, S2, S3, S4, S5 }

        public VisibilityOptions Visibility { get; set; }
        public string Value { get; set; }
        public IndexOptions Index { get; set; }

        public DataObject() { }
        public DataObject(VisibilityOptions visibility, string value = null, IndexOptions index = 0) { Visibility = visibility; Value = value; Index = index; }
    }
}
