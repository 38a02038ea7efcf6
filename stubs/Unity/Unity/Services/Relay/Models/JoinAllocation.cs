// Stand-in for Unity.Services.Relay.Models.JoinAllocation: a guest's allocation joined by code.
using System;

namespace Unity.Services.Relay.Models
{
    public class JoinAllocation
    {
        public Guid AllocationId { get; set; }
        public Guid HostAllocationId { get; set; }
        public string Region { get; set; }
    }
}
