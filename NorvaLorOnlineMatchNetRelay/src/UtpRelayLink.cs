/*
 * Carries match traffic over one Unity Transport driver set up for Relay. Start creates the driver
 * from a grant's server data, then binds and either listens as host or connects to the relay
 * endpoint as client. Callers see connections only as int handles, which Register and Forget keep
 * in two dictionaries that change together. Update runs the driver's job to completion, and Accept
 * and Receive take the events it produced. Send and Receive choose the reliable-sequenced or
 * unreliable-sequenced pipeline by MatchChannel.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Unity.Collections;
using Unity.Jobs;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Networking.Transport.Utilities;
using UnityEngine;

namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// Every byte through Relay: one UTP driver, configured with the relay server data of
    /// the grant.
    /// </summary>
    public sealed class UtpRelayLink : IRelayLink, System.IDisposable
    {
        private NetworkDriver driver;

        /// <summary>
        /// The reliable pipeline's window size.
        /// </summary>
        public const int ReliableWindow = 64;

        /// <summary>
        /// A peer that stays quiet for 12 s is timed out.
        /// </summary>
        public const int DisconnectTimeoutMs = 12000;

        private NetworkPipeline reliable;

        private NetworkPipeline unreliable;

        /// <summary>
        /// Set once the driver exists, before bind or listen, so a Start that fails later still
        /// refuses a second Start; only Dispose clears it.
        /// </summary>
        private bool created;

        /// <summary>
        /// Handles start at 1 and only grow, so -1 can mean "no connection" and a forgotten handle
        /// is never reused.
        /// </summary>
        private int nextHandle = 1;

        private readonly Dictionary<int, NetworkConnection> byHandle = new Dictionary<int, NetworkConnection>();

        private readonly Dictionary<NetworkConnection, int> byConnection = new Dictionary<NetworkConnection, int>();

        [SuppressMessage("Reliability", "CA2000", Justification = "the driver lives to the end of the link: Dispose disposes it")]
        public bool Start(RelayGrant grant, bool host, out string error)
        {
            error = "";
            if (created)
            {
                error = "started twice";
                return false;
            }
            if (!(grant != null && grant.ServerData is RelayServerData d))
            {
                error = "no relay server data";
                return false;
            }
            // The settings are needed only until the driver is created, so the finally disposes
            // them on success and failure alike.
            var s = new NetworkSettings(Allocator.Temp);
            try
            {
                s.WithRelayParameters(ref d, 3000);
                // Up to 60 attempts one second apart gives a client about a minute to reach the
                // relay before giving up.
                s.WithNetworkConfigParameters(connectTimeoutMS: 1000, maxConnectAttempts: 60, disconnectTimeoutMS: DisconnectTimeoutMs, heartbeatTimeoutMS: 500, reconnectionTimeoutMS: 2000);
                s.WithReliableStageParameters(ReliableWindow, ReliableWindow, 200);
                driver = NetworkDriver.Create(s);
                created = true;
            }
            catch (System.Exception e)
            {
                error = e.Message;
                return false;
            }
            finally
            {
                s.Dispose();
            }
            // Both pipelines are made before any connection exists, so Send can pick either from
            // the first packet.
            reliable = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
            unreliable = driver.CreatePipeline(typeof(UnreliableSequencedPipelineStage));
            int f;
            // A nonzero result is the driver's error code and is put into the message.
            if ((f = driver.Bind(NetworkEndpoint.AnyIpv4)) != 0)
            {
                error = "bind failed (" + f + ")";
                return false;
            }
            if (host)
            {
                if ((f = driver.Listen()) != 0)
                {
                    error = "listen failed (" + f + ")";
                    return false;
                }
            }
            else
            {
                // The client connects to the relay server's endpoint, not to the host; the relay
                // forwards traffic between them.
                var c = driver.Connect(d.Endpoint);
                if (!c.IsCreated)
                {
                    error = "connect failed";
                    return false;
                }
                // Registered at once so Receive can map this connection's Connect event; the host
                // gets its handles through Accept.
                Register(c);
            }
            return true;
        }

        public void Update()
        {
            if (!created) return;
            // Complete blocks until the update job ends, so events are ready to pop when this
            // returns.
            driver.ScheduleUpdate().Complete();
        }

        public RelayLinkStatus Status
        {
            get
            {
                if (!created) return RelayLinkStatus.Connecting;
                // Any other relay status, including one not yet bound, reads as Connecting.
                switch (driver.GetRelayConnectionStatus())
                {
                    case RelayConnectionStatus.Established: return RelayLinkStatus.Connected;
                    case RelayConnectionStatus.AllocationInvalid: return RelayLinkStatus.Lost;
                    default: return RelayLinkStatus.Connecting;
                }
            }
        }

        public int Accept()
        {
            if (!created) return -1;
            var c = driver.Accept();
            return c.IsCreated ? Register(c) : -1;
        }

        public int Send(int connection, MatchChannel channel, byte[] data, int offset, int count)
        {
            NetworkConnection c;
            // Results: -1 for an unknown handle or unstarted link, BeginSend's negative code
            // passed on, -4 for a failed write, 0 on success.
            if (!created || !byHandle.TryGetValue(connection, out c)) return -1;
            int r;
            DataStreamWriter w;
            if ((r = driver.BeginSend(channel == MatchChannel.Reliable ? reliable : unreliable, c, out w, count)) < 0) return r;
            if (!w.WriteBytes(new System.Span<byte>(data, offset, count)) || w.HasFailedWrites)
            {
                // Aborting releases the buffer that BeginSend reserved, so a failed write sends
                // nothing.
                driver.AbortSend(w);
                return -4;
            }
            r = driver.EndSend(w);
            return r >= 0 ? 0 : r;
        }

        public int Receive(out int connection, out MatchChannel channel, byte[] buffer)
        {
            connection = -1;
            channel = MatchChannel.Reliable;
            if (!created) return IRelayLink.NoEvent;
            for (;;)
            {
                var type = driver.PopEvent(out NetworkConnection c, out DataStreamReader r, out NetworkPipeline p);
                if (type == NetworkEvent.Type.Empty) return IRelayLink.NoEvent;
                // Events of a connection already disconnected here are not handed on.
                if (!byConnection.TryGetValue(c, out connection)) continue;
                if (type == NetworkEvent.Type.Connect) return IRelayLink.Opened;
                if (type == NetworkEvent.Type.Disconnect) { Forget(connection); return IRelayLink.Ended; }
                // Data larger than the buffer is dropped silently: a 2000-byte message with a
                // 1500-byte buffer is skipped, so buffers should hold MaxPayload.
                if (type != NetworkEvent.Type.Data || r.Length > buffer.Length) continue;
                // Data from any pipeline other than the reliable one is reported as Unreliable.
                channel = p == reliable ? MatchChannel.Reliable : MatchChannel.Unreliable;
                int n = r.Length;
                r.ReadBytes(new System.Span<byte>(buffer, 0, n));
                return n;
            }
        }

        public void Disconnect(int connection)
        {
            NetworkConnection c;
            if (!created || !byHandle.TryGetValue(connection, out c)) return;
            driver.Disconnect(c);
            // Forgotten at once, so later events for this connection, including its Disconnect,
            // are dropped by Receive.
            Forget(connection);
        }

        public int MaxPayload(MatchChannel channel)
        {
            // The same bound is returned whichever channel is asked for.
            return 1023;
        }

        public void Dispose()
        {
            if (!created) return;
            // Cleared first so every call after Dispose returns early instead of touching the
            // disposed driver.
            created = false;
            byHandle.Clear();
            byConnection.Clear();
            driver.Dispose();
        }

        private int Register(NetworkConnection c)
        {
            int h = nextHandle++;
            byHandle[h] = c;
            byConnection[c] = h;
            return h;
        }

        private void Forget(int h)
        {
            NetworkConnection c;
            if (byHandle.TryGetValue(h, out c)) byConnection.Remove(c);
            byHandle.Remove(h);
        }
    }
}
