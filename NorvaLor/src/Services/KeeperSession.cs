namespace NorvaLor.Services
{
    /// <summary>The keeper login this process is signed in with, or none.</summary>
    public static class KeeperSession
    {
        public static KeeperLogin Current { get; private set; }

        public static bool SignedIn => Current != null && !string.IsNullOrEmpty(Current.Token);

        public static string Token => SignedIn ? Current.Token : null;

        public static void Set(KeeperLogin login) { Current = login; }

        public static void Clear() { Current = null; }
    }
}
