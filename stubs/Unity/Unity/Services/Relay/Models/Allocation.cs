// Stand-in for Unity.Services.Relay.Models.Allocation: a host allocation on the relay stand-in.
using System;

namespace Unity.Services.Relay.Models
{
    public class Allocation
    {
        public Guid AllocationId { get; set; }
        public string Region { get; set; }
    }
}
