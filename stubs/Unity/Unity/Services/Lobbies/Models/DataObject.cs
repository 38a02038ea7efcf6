// Stand-in for Unity.Services.Lobbies.Models.DataObject: a lobby data value.
namespace Unity.Services.Lobbies.Models
{
    public class DataObject
    {
    }
}
