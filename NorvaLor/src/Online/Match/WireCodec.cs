/*
 * Encodes and decodes fields as little-endian integers, strings with a one-byte length prefix, and
 * raw byte runs. WireWriter appends into one fixed 664-byte buffer that Reset makes reusable. A
 * field that doesn't fit is skipped whole and sets Overflow, which stays set until Reset, so a
 * caller checks it once per message. WireReader reads a slice of a caller's array and stores the
 * first failure in Error; after that every read returns zero, false or empty without advancing, so
 * a decoder can run to its end and check Ok once. Fields must be read in the same order and widths
 * they were written.
 */
using System;

namespace NorvaLor.Online.Match
{
    /// <summary>Allocation-light little-endian append writer over one reusable
    /// region. Wire INTEGERS are little-endian here, as they already are
    /// for the datagram; every struct field is still written
    /// through the codec, never by copying host layout. Overflow sets a sticky
    /// flag rather than throwing into game code.</summary>
    public sealed class WireWriter
    {
        /// <summary>
        /// Valid output is Buffer[0..Length).
        /// </summary>
        public readonly byte[] Buffer = new byte[664];
        public int Length;
        public bool Overflow;

        public void Reset() { Length = 0; Overflow = false; }

        private bool Room(int n)
        {
            // Checks the whole field first, so a partial field is never written.
            if (Length + n > Buffer.Length) { Overflow = true; return false; }
            return true;
        }

        public void U8(byte v) { if (Room(1)) Buffer[Length++] = v; }
        public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);

        public void U16(ushort v)
        {
            if (!Room(2)) return;
            // Low byte first: 0x1234 is written as 0x34, 0x12.
            Buffer[Length++] = (byte)v;
            Buffer[Length++] = (byte)(v >> 8);
        }

        public void U32(uint v)
        {
            if (!Room(4)) return;
            for (var i = 0; i < 4; i++) Buffer[Length++] = (byte)(v >> (8 * i));
        }

        public void U64(ulong v)
        {
            if (!Room(8)) return;
            for (var i = 0; i < 8; i++) Buffer[Length++] = (byte)(v >> (8 * i));
        }

        /// <summary>
        /// The bits are reinterpreted: -1 is written as FF FF FF FF.
        /// </summary>
        public void I32(int v) => U32(unchecked((uint)v));
        public void I64(long v) => U64(unchecked((ulong)v));

        public void Round(RoundId r) { U64(r.A); U64(r.B); }

        public void Ascii(string s)
        {
            // If the prefix fits but the characters don't, the prefix stays written and Overflow
            // is set.
            U8((byte)s.Length);
            if (!Room(s.Length)) return;
            foreach (var c in s) Buffer[Length++] = (byte)c;
        }

        public void Bytes(byte[] b, int offset, int count)
        {
            if (!Room(count)) return;
            // Inside this class the field named Buffer hides the System.Buffer type, so the type
            // is named in full.
            global::System.Buffer.BlockCopy(b, offset, Buffer, Length, count);
            Length += count;
        }
    }

    /// <summary>Bounds-checked reader; any fault records the FIRST error so the
    /// protocol can cut the peer down without exception recovery (line 696).</summary>
    public sealed class WireReader
    {
        private readonly byte[] b;
        private int pos;
        private readonly int end;
        public CodecError Error = CodecError.None;

        public WireReader(byte[] buf, int offset, int count)
        {
            b = buf;
            pos = offset;
            // end is exclusive; reads never pass offset+count even if the array is longer.
            end = offset + count;
        }

        public bool Ok => Error == CodecError.None;
        public int Remaining => end - pos;
        /// <summary>
        /// A later failure never replaces the first.
        /// </summary>
        public void Fail(CodecError e) { if (Error == CodecError.None) Error = e; }

        private bool Has(int n)
        {
            // After any failure, reads stop even if bytes remain.
            if (Error != CodecError.None) return false;
            if (end - pos < n) { Fail(CodecError.ShortBuffer); return false; }
            return true;
        }

        public byte U8() { if (!Has(1)) return 0; return b[pos++]; }
        public ushort U16() { if (!Has(2)) return 0; var v = (ushort)(b[pos] | b[pos + 1] << 8); pos += 2; return v; }

        public uint U32()
        {
            if (!Has(4)) return 0;
            uint v = 0;
            for (var i = 0; i < 4; i++) v |= (uint)b[pos + i] << (8 * i);
            pos += 4;
            return v;
        }

        public ulong U64()
        {
            if (!Has(8)) return 0;
            ulong v = 0;
            for (var i = 0; i < 8; i++) v |= (ulong)b[pos + i] << (8 * i);
            pos += 8;
            return v;
        }

        public int I32() => unchecked((int)U32());
        public long I64() => unchecked((long)U64());

        public RoundId Round()
        {
            var b = U64();
            var a = U64();
            return new RoundId(b, a);
        }

        public bool Bool()
        {
            var v = U8();
            // Any byte above 1 records BadValue, and the result still reads as false.
            if (v > 1) Fail(CodecError.BadValue);
            return v == 1;
        }

        public string Ascii(int min, int max, Func<char, bool> allowed)
        {
            var n = U8();
            if (!Ok) return "";
            // Max is checked before min: with max 16, a prefix of 20 gives StringTooLong. On
            // failure, pos stays just after the length byte.
            if (n > max) { Fail(CodecError.StringTooLong); return ""; }
            if (n < min) { Fail(CodecError.BadString); return ""; }
            if (!Has(n)) return "";
            var chars = new char[n];
            for (var i = 0; i < n; i++)
            {
                var c = (char)b[pos + i];
                if (!allowed(c)) { Fail(CodecError.BadString); return ""; }
                chars[i] = c;
            }
            // Advances only after every character has passed the allowed test.
            pos += n;
            return new string(chars);
        }

        public byte[] Bytes(int n)
        {
            if (!Has(n)) return System.Array.Empty<byte>();
            // Returns a fresh copy, not a view into the source array.
            var r = new byte[n];
            System.Buffer.BlockCopy(b, pos, r, 0, n);
            pos += n;
            return r;
        }
    }
}
