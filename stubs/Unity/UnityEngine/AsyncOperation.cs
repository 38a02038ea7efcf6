// Stand-in for UnityEngine.AsyncOperation: an operation a coroutine can wait for (done when isDone).
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        bool m_Done;
        Action<AsyncOperation> m_Completed;

        public bool isDone { get { if (!m_Done) Poll(); return m_Done; } }
        public float progress => isDone ? 1f : 0f;
        // Stand-in hook: an operation finishing elsewhere completes here, on the asking thread.
        internal virtual void Poll() { }
        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add { if (m_Done) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }

        internal void Complete()
        {
            if (m_Done) return;
            m_Done = true;
            m_Completed?.Invoke(this);
        }
    }
}
