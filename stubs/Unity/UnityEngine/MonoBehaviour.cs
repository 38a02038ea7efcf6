// Stand-in for UnityEngine.MonoBehaviour: a script whose messages (Awake, OnEnable, Start, FixedUpdate, Update,
// LateUpdate, OnDisable, OnDestroy ...) the player loop runs, with coroutines.
using System.Collections;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_StartQueued;
        internal int m_Order;
        internal long m_Seq;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public Coroutine StartCoroutine(string methodName) => Coroutines.Start(this, (IEnumerator)Messages.Call(this, methodName));
        public void StopAllCoroutines() => Coroutines.StopAll(this);

        public static void print(object message) => Debug.Log(message);
    }
}
