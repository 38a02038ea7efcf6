// Stand-in for UnityEngine.Rendering.Volume: a post-processing volume (profile and weight kept; renders nothing).
namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        VolumeProfile m_Profile;
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
        public VolumeProfile profile
        {
            get
            {
                if (m_Profile == null) { m_Profile = sharedProfile != null ? Instantiate(sharedProfile) : ScriptableObject.CreateInstance<VolumeProfile>(); sharedProfile = m_Profile; }
                return m_Profile;
            }
            set { m_Profile = value; sharedProfile = value; }
        }
    }
}
