using System.IO;
using UnityEngine;

namespace NorvaLor.Services
{
    /// <summary>
    /// Keeps the keeper login for the next start, as keeper-login.json in a folder. Without a
    /// folder (a batch run, the editor) nothing is kept and nothing is loaded.
    /// </summary>
    public sealed class KeeperTokenStore
    {
        public const string FileName = "keeper-login.json";

        private readonly string path;

        public KeeperTokenStore(string dir)
        {
            path = dir != null ? Path.Combine(dir, FileName) : null;
        }

        /// <summary>The kept login, or null when there is none or it does not read.</summary>
        public KeeperLogin Load()
        {
            if (path == null || !File.Exists(path)) return null;
            try
            {
                KeeperLogin login = JsonUtility.FromJson<KeeperLogin>(File.ReadAllText(path));
                return login != null && !string.IsNullOrEmpty(login.Token) ? login : null;
            }
            catch (System.Exception) { return null; }
        }

        public void Save(KeeperLogin login)
        {
            if (path == null) return;
            // Written beside and moved over, so a cut-off write never leaves half a login.
            File.WriteAllText(path + ".tmp", JsonUtility.ToJson(login));
            File.Move(path + ".tmp", path, true);
        }

        public void Clear()
        {
            if (path != null && File.Exists(path)) File.Delete(path);
        }
    }
}
