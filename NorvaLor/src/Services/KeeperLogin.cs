namespace NorvaLor.Services
{
    /// <summary>A sign-in the keeper server gave: its token, until when it holds, and who it is.</summary>
    [System.Serializable]
    public sealed class KeeperLogin
    {
        public string Token = "";
        /// <summary>Unix milliseconds.</summary>
        public long ExpiresAtMs;
        public string PlayerId = "";
        public string Name = "";
        public bool JoinedServer;
    }
}
