// Stand-in for UnityEngine.Behaviour: a component that can be enabled and disabled (runs OnEnable/OnDisable).
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                World.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }
}
