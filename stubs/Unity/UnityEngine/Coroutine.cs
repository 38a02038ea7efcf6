// Stand-in for UnityEngine.Coroutine: a running coroutine (StartCoroutine's answer; yield it to wait for it).
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
        internal bool done;
        internal Coroutines.Wait wait;
        internal long yieldPass;
        internal int yieldFrame;
        internal float resumeAt;
        internal AsyncOperation operation;

        internal Coroutine() { }
    }
}
