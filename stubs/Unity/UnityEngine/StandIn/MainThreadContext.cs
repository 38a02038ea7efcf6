// Part of the Unity stand-in's player: the player thread's SynchronizationContext (as Unity's): continuations
// posted to it (await in scripts) run on the player thread, in the frame after Update.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine.StandIn
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();
        readonly int thread = Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue) queue.Enqueue((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == thread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        // Runs what was posted before this call (what those post in turn waits for the next frame).
        internal void RunPending()
        {
            int n;
            lock (queue) n = queue.Count;
            for (int i = 0; i < n; i++)
            {
                (SendOrPostCallback d, object state) item;
                lock (queue) item = queue.Dequeue();
                try { item.d(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
