// Part of the Unity stand-in's player: runs coroutines and what they yield (null, WaitForSeconds,
// WaitForSecondsRealtime, WaitUntil/WaitWhile, WaitForEndOfFrame, WaitForFixedUpdate, nested IEnumerator,
// Coroutine, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        internal enum Wait { NextFrame, Seconds, Fixed, EndOfFrame, Other, Async }
        static readonly List<Coroutine> running = new List<Coroutine>();
        static long pass;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, routine = routine };
            co.stack.Push(routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                co.yieldPass = pass;
                co.yieldFrame = Time.frameCount;
                switch (y)
                {
                    case null: co.wait = Wait.NextFrame; return;
                    case WaitForSeconds w: co.wait = Wait.Seconds; co.resumeAt = Time.time + w.m_Seconds; return;
                    case WaitForFixedUpdate _: co.wait = Wait.Fixed; return;
                    case WaitForEndOfFrame _: co.wait = Wait.EndOfFrame; return;
                    case Coroutine other:
                        if (other.done) continue;
                        co.wait = Wait.Other;
                        other.waiters.Add(co);
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.wait = Wait.Async;
                        co.operation = op;
                        return;
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    default: co.wait = Wait.NextFrame; return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            if (co.done) return;
            co.done = true;
            running.Remove(co);
            foreach (Coroutine w in co.waiters.ToArray()) if (!w.done) Advance(w);
            co.waiters.Clear();
        }

        // Resumes the coroutines whose wait ends in this part of the frame.
        internal static void Run(Wait phase)
        {
            long now = ++pass;
            foreach (Coroutine co in running.ToArray())
            {
                if (co.done || co.yieldPass >= now) continue;
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { Finish(co); continue; }
                bool go;
                switch (co.wait)
                {
                    case Wait.NextFrame: go = phase == Wait.NextFrame && Time.frameCount > co.yieldFrame; break;
                    case Wait.Seconds: go = phase == Wait.NextFrame && Time.time >= co.resumeAt; break;
                    case Wait.Async: go = phase == Wait.NextFrame && co.operation.isDone; break;
                    case Wait.Fixed: go = phase == Wait.Fixed; break;
                    case Wait.EndOfFrame: go = phase == Wait.EndOfFrame; break;
                    default: go = false; break;
                }
                if (go) Advance(co);
            }
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.owner == owner) Finish(routine);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in running.ToArray())
                if (co.owner == (object)owner && co.routine == routine) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in running.ToArray())
                if (ReferenceEquals(co.owner, owner)) Finish(co);
        }
    }
}
