// Stand-in for UnityEngine.Rendering.Volume: a post-processing volume (profile and weight kept; renders nothing).
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        internal static readonly List<Volume> All = new List<Volume>();

        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        VolumeProfile m_Profile;

        /// <summary>This volume's own profile: a copy of the shared one, made on first use.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (m_Profile == null)
                {
                    m_Profile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                        foreach (VolumeComponent c in sharedProfile.components) m_Profile.components.Add(Instantiate(c));
                }
                return m_Profile;
            }
            set => m_Profile = value;
        }

        internal VolumeProfile profileRef => m_Profile != null ? m_Profile : sharedProfile;

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);
    }
}
