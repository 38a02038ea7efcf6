using System;
using System.IO;
using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// A ghost file: <see cref="SnapshotCodec"/>'s header followed by the
    /// packed snapshots.
    /// </summary>
    public static class GhostFile
    {
        /// <summary>A ghost is written beside its run's tape with this extension.</summary>
        public const string Extension = ".ghost";

        /// <summary>
        /// Writes the header and the snapshots, replacing any file at the
        /// path.
        /// </summary>
        public static void Write(string path, SnapshotHeader h, byte[] data, int used)
        {
            byte[] head = SnapshotCodec.HeaderBytes(h);
            using (FileStream s = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                s.Write(head, 0, head.Length);
                // Only the used part of the buffer.
                s.Write(data, 0, used);
            }
        }

        /// <summary>
        /// Opens a ghost into <paramref name="header"/> and a
        /// <see cref="SnapshotBuffer"/> with no interpolation delay.
        /// Null with <paramref name="error"/> set when the file cannot be
        /// read or its header is rejected.
        /// </summary>
        public static SnapshotBuffer Read(string path, out SnapshotHeader header, out string error)
        {
            header = null;
            byte[] bytes;
            try
            {
                // Read errors become error and a null return instead of an exception.
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
            return Read(bytes, out header, out error);
        }

        public static SnapshotBuffer Read(byte[] b, out SnapshotHeader header, out string error)
        {
            int i = 0;
            if (!SnapshotCodec.ReadHeader(b, ref i, out header, out error)) return null;

            RiderSnapshot scratch = new RiderSnapshot();
            int n = 0;
            // A first pass on a copy of the offset only counts snapshots, to size the buffer.
            int p = i;
            while (p < b.Length && SnapshotCodec.Unpack(b, ref p, scratch)) n++;

            // At least 2 slots, even for a file with no snapshots.
            SnapshotBuffer buf = new SnapshotBuffer(Mathf.Max(2, n)) { Delay = 0f };
            while (i < b.Length && SnapshotCodec.Unpack(b, ref i, scratch)) buf.Add(scratch, 0f);
            // Trailing bytes that don't unpack set error, but the snapshots read so far are still
            // returned.
            if (i != b.Length)
            {
                error = "the snapshots end " + (b.Length - i) + " bytes short of the file's end";
            }
            return buf;
        }
    }
}
