// Stand-in for Unity.Services.Relay.RelayService: a relay on this machine: allocations and join codes are files in a folder under the temp dir (code-CODE holds the allocation and its size, alloc-ID.port the host's port once its driver binds, alloc-ID.joins one line per guest); an unknown code is JoinCodeNotFound, a full allocation Conflict.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay
{
    public sealed class RelayService : IRelayService
    {
        public static IRelayService Instance { get; } = new RelayService();
        internal static string Dir { get { string d = Path.Combine(Path.GetTempPath(), "unity-relay-standin"); Directory.CreateDirectory(d); return d; } }
        /// <summary>
        /// Sizes live only in this process's memory, so GetJoinCodeAsync finds an allocation only
        /// in the process that created it, whereas the library looks it up on the service.
        /// </summary>
        static readonly Dictionary<Guid, int> sizes = new Dictionary<Guid, int>();

        static void SignedIn()
        {
            if (!Authentication.AuthenticationService.Instance.IsSignedIn)
                throw new RelayServiceException(RelayExceptionReason.Unauthorized, "Not signed in.");
        }

        public async Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
        {
            SignedIn();
            if (maxConnections < 1 || maxConnections > 100) throw new RelayServiceException(RelayExceptionReason.BadRequest, "maxConnections out of range");
            // Region is whatever string is passed, or "local" for null, without the library's
            // check of region names.
            var a = new Allocation { AllocationId = Guid.NewGuid(), Region = region ?? "local" };
            sizes[a.AllocationId] = maxConnections;
            return a;
        }

        public async Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            SignedIn();
            if (!sizes.TryGetValue(allocationId, out int size)) throw new RelayServiceException(RelayExceptionReason.AllocationNotFound, "Allocation not found.");
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var code = new char[6];
            for (int i = 0; i < code.Length; i++) code[i] = letters[RandomNumberGenerator.GetInt32(letters.Length)];
            string c = new string(code);
            File.WriteAllText(Path.Combine(Dir, "code-" + c), allocationId + " " + size);
            return c;
        }

        public async Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            SignedIn();
            string f = Path.Combine(Dir, "code-" + (joinCode ?? "").Trim().ToUpperInvariant());
            if (string.IsNullOrEmpty(joinCode) || !File.Exists(f)) throw new RelayServiceException(RelayExceptionReason.JoinCodeNotFound, "Join code not found.");
            string[] parts = File.ReadAllText(f).Split(' ');
            Guid host = Guid.Parse(parts[0]);
            int size = int.Parse(parts[1]);
            string joins = Path.Combine(Dir, "alloc-" + host + ".joins");
            int joined = File.Exists(joins) ? File.ReadAllLines(joins).Length : 0;
            if (joined >= size) throw new RelayServiceException(RelayExceptionReason.Conflict, "The allocation is full.");
            var a = new JoinAllocation { AllocationId = Guid.NewGuid(), HostAllocationId = host, Region = "local" };
            File.AppendAllText(joins, a.AllocationId + "\n");
            return a;
        }
    }
}
