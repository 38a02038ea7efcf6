// Stand-in for Unity.Services.Core.InitializationOptions: start options (the sign-in profile).
namespace Unity.Services.Core
{
    public class InitializationOptions
    {
        internal string m_Profile = "default";
        public InitializationOptions SetProfile(string profile) { m_Profile = profile; return this; }
    }
}
