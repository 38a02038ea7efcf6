namespace NorvaLor.Services
{
    /// <summary>
    /// The Reason strings this service sends. They are words for a person who reads a refusal,
    /// not for another program's branch.
    /// </summary>
    public static class ServiceReasons
    {
        public static string Unknown(string what)
        {
            // Every "unknown" refusal shares this prefix, followed by what was unknown.
            return "not known to this service: " + what;
        }
    }
}
