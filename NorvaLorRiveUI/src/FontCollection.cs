/*
 * Reads sfnt font data held in byte arrays. ReadFaces walks either a collection header or a single
 * font's directory, and for each face ReadFace pulls the family, subfamily, full and PostScript
 * names from its name table. ExtractFace matches a requested name against those faces and passes
 * the matching face's directory offset to BuildStandalone. BuildStandalone copies that face's
 * tables into a new single-font file, with a rebuilt directory and recomputed checksums.
 * CheckDirectory guards each directory read, and every multi-byte value goes through the
 * big-endian helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NorvaLor.RiveUI
{
    /// <summary>
    /// This class is the reading part, with no Rive in it: a .ttc is its own file, its faces are
    /// named inside it, and a face is cut out as a file of its own that any font reader accepts.
    /// Everything in the face, outlines included, is copied as it stood.
    /// </summary>
    public static class FontCollection
    {
        /// <summary>
        /// The tags are compared with the big-endian U32 of four bytes. ChecksumMagic is the total
        /// the finished file is made to sum to through head's checkSumAdjustment.
        /// </summary>
        const uint TagTtcf = 0x74746366;
        const uint TagHead = 0x68656164;
        const uint TagName = 0x6E616D65;
        const uint ChecksumMagic = 0xB1B0AFBA;

        public static bool IsCollection(byte[] data) => data != null && data.Length >= 12 && U32(data, 0) == TagTtcf;

        public struct Face
        {
            /// <summary>Where this font's own table directory starts inside the file.</summary>
            public int offset;
            /// <summary>
            /// Each name stays null when the face has no usable name table or no record for that
            /// name ID.
            /// </summary>
            public string fullName;
            public string postScriptName;
            public string family;
            public string subfamily;
        }

        /// <summary>Every font inside the file: one for an .otf, as many as a .ttc holds.</summary>
        public static List<Face> ReadFaces(byte[] data)
        {
            // Twelve bytes is the least either branch reads: a collection header, or a single
            // font's offset table.
            if (data == null || data.Length < 12)
                throw new FormatException("too short for a font");
            var faces = new List<Face>();
            if (U32(data, 0) == TagTtcf)
            {
                uint n = U32(data, 8);
                // At most 1024 faces, and the offset array (four bytes per face from byte 12) must
                // fit. The sum is taken in long so a huge count cannot wrap; two faces need 20
                // bytes.
                if (n == 0 || n > 1024 || 12 + 4L * n > data.Length)
                    throw new FormatException("bad collection header");
                for (int i = 0; i < n; i++)
                    faces.Add(ReadFace(data, (int)U32(data, 12 + 4 * i)));
            }
            else
            {
                faces.Add(ReadFace(data, 0));
            }
            return faces;
        }

        public static byte[] ExtractFace(byte[] data, string name)
        {
            // Faces are tried in collection order, and the first whose full or PostScript name
            // matches, ignoring case, is cut out.
            foreach (var f in ReadFaces(data))
                if (string.Equals(f.fullName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.postScriptName, name, StringComparison.OrdinalIgnoreCase))
                    return BuildStandalone(data, f.offset);
            return null;
        }

        /// <summary>
        /// A standalone sfnt for one face: its own directory, every table the face's file has,
        /// and the head checksum recomputed so that a reader that mistrusts it still accepts
        /// the file.
        /// </summary>
        public static byte[] BuildStandalone(byte[] data, int offset)
        {
            CheckDirectory(data, offset);
            uint ver = U32(data, offset);
            int n = U16(data, offset + 4);
            // tag, offset, length
            var sources = new List<(uint tag, int at, int len)>(n);
            for (int i = 0; i < n; i++)
            {
                int rec = offset + 12 + 16 * i;
                uint tag = U32(data, rec);
                // Offset and length are widened to long so their sum cannot overflow before the
                // bounds check.
                long at = U32(data, rec + 8), len = U32(data, rec + 12);
                if (at + len > data.Length)
                    throw new FormatException("table " + TagString(tag) + " runs past the end of the file");
                sources.Add((tag, (int)at, (int)len));
            }
            // Sorting gives the directory ascending tag order, which the searchRange,
            // entrySelector and rangeShift fields written below describe.
            sources.Sort((a, b) => a.tag.CompareTo(b.tag));

            int dirBytes = 12 + 16 * n;
            int total = dirBytes;
            // Every table starts on a four-byte boundary: Pad4 turns 13 into 16 and leaves 12. The
            // gap bytes stay zero from the new array.
            foreach (var s in sources) total += Pad4(s.len);
            var o = new byte[total];

            W32(o, 0, ver);
            W16(o, 4, (ushort)n);
            int pow = 0;
            while (2 << pow <= n) pow++;
            int sr = (1 << pow) * 16;
            W16(o, 6, (ushort)sr);
            W16(o, 8, (ushort)pow);
            W16(o, 10, (ushort)(n * 16 - sr));

            int at2 = dirBytes;
            int headAt = -1;
            for (int i = 0; i < sources.Count; i++)
            {
                var s = sources[i];
                Buffer.BlockCopy(data, s.at, o, at2, s.len);
                if (s.tag == TagHead)
                {
                    // The adjustment field is bytes 8 to 11 of head, so a shorter head cannot be
                    // patched.
                    if (s.len < 12) throw new FormatException("head table too short");
                    headAt = at2;
                    W32(o, at2 + 8, 0); // checkSumAdjustment, fixed once the file is whole
                }
                int dir = 12 + 16 * i;
                W32(o, dir, s.tag);
                // head's checksum is taken with the adjustment already zeroed, so its directory
                // entry does not depend on the final adjustment.
                W32(o, dir + 4, Checksum(o, at2, s.len));
                W32(o, dir + 8, (uint)at2);
                W32(o, dir + 12, (uint)s.len);
                at2 += Pad4(s.len);
            }
            if (headAt >= 0)
                W32(o, headAt + 8, unchecked(ChecksumMagic - Checksum(o, 0, o.Length)));
            return o;
        }

        public static uint Checksum(byte[] data, int offset, int length)
        {
            uint sum = 0;
            int end = offset + length;
            int i = offset;
            for (; i + 4 <= end; i += 4) sum += U32(data, i);
            if (i < end)
            {
                uint v = 0;
                // Leftover bytes fill the high end and zeros fill the rest, so leftover 0xAA 0xBB
                // adds 0xAABB0000.
                for (int k = 0; k < 4; k++) v = (v << 8) | (i + k < end ? data[i + k] : 0u);
                sum += v;
            }
            return sum;
        }

        public static bool FindTable(byte[] data, int offset, uint tag, out int tableOffset, out int length)
        {
            CheckDirectory(data, offset);
            int n = U16(data, offset + 4);
            for (int i = 0; i < n; i++)
            {
                int rec = offset + 12 + 16 * i;
                if (U32(data, rec) != tag) continue;
                // Directory offsets are used as positions in the whole array, not relative to the
                // face, and the first record with the tag wins.
                tableOffset = (int)U32(data, rec + 8);
                length = (int)U32(data, rec + 12);
                return true;
            }
            tableOffset = length = 0;
            return false;
        }

        /// <summary>
        /// Packs the first four chars big-endian, first char in the top byte. A shorter string
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static uint Tag(string s) => (uint)s[0] << 24 | (uint)s[1] << 16 | (uint)s[2] << 8 | s[3];

        static Face ReadFace(byte[] data, int offset)
        {
            var f = new Face { offset = offset };
            int at, len;
            // A face without a readable name table still yields a Face, with only its offset set.
            if (!FindTable(data, offset, TagName, out at, out len) || at + len > data.Length || len < 6)
                return f;
            int count = U16(data, at + 2);
            // The string storage offset at byte 4 is relative to the name table's start.
            int strings = at + U16(data, at + 4);
            // platform, encoding, language, id, text: for each id, the best-scored record wins.
            var best = new Dictionary<int, (int score, string text)>();
            for (int i = 0; i < count; i++)
            {
                int rec = at + 6 + 12 * i;
                if (rec + 12 > at + len) break;
                int platform = U16(data, rec), encoding = U16(data, rec + 2), language = U16(data, rec + 4);
                int id = U16(data, rec + 6), nlen = U16(data, rec + 8), noff = U16(data, rec + 10);
                // Only IDs 1, 2, 4 and 6 are kept; they fill family, subfamily, full name and
                // PostScript name below.
                if (id != 1 && id != 2 && id != 4 && id != 6) continue;
                int start = strings + noff;
                if (start + nlen > data.Length) continue;
                string text;
                int score;
                // Platform 3 with encoding 1 or 10 scores 3 for language 0x0409 and 2 otherwise.
                // Platform 0 scores 2. Platform 1 with encoding 0 scores 1 for language 0 and 0
                // otherwise. Other records are skipped.
                if (platform == 3 && (encoding == 1 || encoding == 10))
                {
                    text = Encoding.BigEndianUnicode.GetString(data, start, nlen);
                    score = language == 0x0409 ? 3 : 2;
                }
                else if (platform == 0) { text = Encoding.BigEndianUnicode.GetString(data, start, nlen); score = 2; }
                else if (platform == 1 && encoding == 0) { text = Latin1(data, start, nlen); score = language == 0 ? 1 : 0; }
                else continue;
                // Only a strictly higher score replaces a stored one, so among equal scores the
                // earliest record stays.
                if (!best.TryGetValue(id, out var b) || score > b.score) best[id] = (score, text);
            }
            if (best.TryGetValue(1, out var t0)) f.family = t0.text;
            if (best.TryGetValue(2, out var t1)) f.subfamily = t1.text;
            if (best.TryGetValue(4, out var t2)) f.fullName = t2.text;
            if (best.TryGetValue(6, out var t3)) f.postScriptName = t3.text;
            return f;
        }

        static void CheckDirectory(byte[] data, int offset)
        {
            if (offset < 0 || offset + 12 > data.Length)
                throw new FormatException("face directory outside the file");
            uint v = U32(data, offset);
            // Only these three version values count as a face; a collection tag here is refused
            // too.
            if (v != 0x00010000 && v != 0x4F54544F /*OTTO*/ && v != 0x74727565 /*true*/)
                throw new FormatException("not an sfnt face (version " + v.ToString("X8") + ")");
            int n = U16(data, offset + 4);
            // A zero table count is refused, and all n 16-byte records must lie inside the array.
            if (n == 0 || offset + 12 + 16 * n > data.Length)
                throw new FormatException("bad table count");
        }

        static string Latin1(byte[] d, int at, int len)
        {
            var c = new char[len];
            // Each byte becomes the char with the same code, 0 to 255.
            for (int i = 0; i < len; i++) c[i] = (char)d[at + i];
            return new string(c);
        }

        static int Pad4(int n) => (n + 3) & ~3;

        static string TagString(uint t) => "" + (char)(t >> 24) + (char)((t >> 16) & 0xFF) + (char)((t >> 8) & 0xFF) + (char)(t & 0xFF);

        static uint U32(byte[] d, int i) => (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);

        static int U16(byte[] d, int i) => d[i] << 8 | d[i + 1];

        static void W32(byte[] d, int i, uint v) { d[i] = (byte)(v >> 24); d[i + 1] = (byte)(v >> 16); d[i + 2] = (byte)(v >> 8); d[i + 3] = (byte)v; }

        static void W16(byte[] d, int i, ushort v) { d[i] = (byte)(v >> 8); d[i + 1] = (byte)v; }
    }
}
