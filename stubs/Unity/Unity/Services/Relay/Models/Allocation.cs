// Stand-in for Unity.Services.Relay.Models.Allocation: a relay allocation (host side).
namespace Unity.Services.Relay.Models
{
    public class Allocation
    {

    }
}
