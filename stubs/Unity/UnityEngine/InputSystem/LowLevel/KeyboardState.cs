// Stand-in for UnityEngine.InputSystem.LowLevel.KeyboardState: which keys are down, as queued in a state event.
namespace UnityEngine.InputSystem.LowLevel
{
    public struct KeyboardState
    {
        ulong m_Lo, m_Hi;

        public KeyboardState(params Key[] pressedKeys)
        {
            m_Lo = m_Hi = 0;
            foreach (Key k in pressedKeys) Set(k, true);
        }

        public void Set(Key key, bool state)
        {
            int i = (int)key;
            if (i < 64) { if (state) m_Lo |= 1ul << i; else m_Lo &= ~(1ul << i); }
            else { if (state) m_Hi |= 1ul << (i - 64); else m_Hi &= ~(1ul << (i - 64)); }
        }
        public void Press(Key key) => Set(key, true);
        public void Release(Key key) => Set(key, false);
        internal bool Get(Key key)
        {
            int i = (int)key;
            return i < 64 ? (m_Lo & (1ul << i)) != 0 : (m_Hi & (1ul << (i - 64))) != 0;
        }
    }
}
