using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Bails
{
    /// <summary>
    /// Writes the board's world yaw each frame to frames.csv in Dir.
    ///
    /// Attached only while Dir is set, and flushed every 600 frames as well as on quit and destroy.
    /// </summary>
    [DefaultExecutionOrder(32002)]
    public sealed class BoardYawLog : MonoBehaviour
    {
        public static string Dir;
        RiderRig rig;
        readonly StringBuilder sb = new StringBuilder("t,board_yaw\n");
        int n;

        public static void Attach(RiderRig rig)
        {
            // Only one log exists at a time; a later rig is not logged while it does.
            if (Dir == null || FindAnyObjectByType<BoardYawLog>() != null) return;
            rig.gameObject.AddComponent<BoardYawLog>().rig = rig;
        }

        void LateUpdate()
        {
            // The board root's world yaw.
            Transform board = rig != null ? rig.BoardRoot : null;
            if (board == null) return;
            // Invariant culture keeps a dot as the decimal mark, so commas only split columns. Yaw
            // is in degrees, 0 to 360.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "{0:0.0000},{1:0.0000}\n",
                Time.time, board.eulerAngles.y));
            if (++n % 600 == 0) Flush();
        }

        void Flush()
        {
            Directory.CreateDirectory(Dir);
            // Each flush rewrites the whole file from the buffer, which holds every row since the
            // log started.
            File.WriteAllText(Path.Combine(Dir, "frames.csv"), sb.ToString());
        }

        void OnApplicationQuit() { Flush(); }
        void OnDestroy() { Flush(); }
    }
}
