using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorvaLor.Contracts;
using UnityEngine;

namespace NorvaLor.Services
{
    /// <summary>
    /// Finished runs' receipts on their way to the server. A receipt stays until the server
    /// answers it (HTTP 200); a call that fails or is not answered keeps it for the next Flush.
    /// </summary>
    public sealed class ReceiptOutbox
    {
        public const string Path = "/v1/receipts";

        /// <summary>Each answered receipt with the server's answer, or null when the answer did not read.</summary>
        public event Action<RunReceipt, ReceiptAnswer> Answered;

        private readonly HttpKeeperService http;
        private readonly List<RunReceipt> pending = new List<RunReceipt>();
        private bool busy;

        public ReceiptOutbox(HttpKeeperService http)
        {
            this.http = http;
        }

        public int Pending { get { return pending.Count; } }

        public void Add(RunReceipt r)
        {
            pending.Add(r);
        }

        /// <summary>Sends what waits, in order, and stops at the first that is not answered.</summary>
        public async Task Flush()
        {
            if (busy) return;
            busy = true;
            try
            {
                while (pending.Count > 0)
                {
                    RunReceipt r = pending[0];
                    (int status, string body) res;
                    try { res = await http.Raw("POST", Path, r.Canonical()); }
                    catch (Exception e)
                    {
                        Debug.Log("[Services] receipt kept for later: " + e.GetType().Name);
                        return;
                    }
                    if (res.status != 200)
                    {
                        Debug.Log("[Services] receipt kept for later: HTTP " + res.status);
                        return;
                    }
                    pending.RemoveAt(0);
                    ReceiptAnswer a = null;
                    try { a = ReceiptAnswer.Parse(res.body); }
                    catch (Exception e) when (e is ContractException || e is JsonParseException)
                    {
                        Debug.Log("[Services] the receipt's answer did not read: " + e.Message);
                    }
                    Answered?.Invoke(r, a);
                }
            }
            finally { busy = false; }
        }
    }
}
