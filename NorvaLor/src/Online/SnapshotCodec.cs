using System;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Online
{
    /// Snapshots on the wire. The sender says what it had at a moment; the interpolation is the other
    /// side's business (`SnapshotBuffer`). Everything is placed on the floor before it is sent: height is
    /// only ever `floorY + drop`, `drop` is a few centimetres on a board, so a centimetre is delivered
    /// exactly where it matters and throws away the part that is slow and never matters.
    ///
    /// Two layouts, because the two states are two different amounts of bone (`RiderState.OnFoot` hides
    /// the slot and writes a gait cycle instead): 28 and 142 bytes. Feet stand on board rotation, not on
    /// ground raycasts, outside `Landed` (`Pose.FeetFollowBoard`); the snapshot carries one rotation and
    /// one world position, and the copy falls back to the ground exactly where the player does, in `Late`.
    ///
    /// Every rotation is the *largest component* form: three small components any receiver rebuilds the
    /// fourth from, which is exact for what the orientations are (and the cube above is control only).
    /// The integers decide nothing here; the simulation is the floats, and these codecs are pinned.
    public static class SnapshotCodec
    {
        /// <summary>
        /// Must equal what a sender wrote as its first four bytes. ReadHeader refuses any stream
        /// whose first field differs.
        /// </summary>
        public const uint Magic = 0x53524B4E; // "NKRS"
        public const int Schema = 1;

        /// The bytes a reset costs, which is the height a sentence about it may have. State byte, reset
        /// count, ride state, a flags byte the layout reserves, then the time:
        public const int RidingBytes = 142;
        public const int OnFootBytes = 28;
        public const int HiddenBytes = 8;   /// `mode` + `resetCount` + 2 reserved + `time`

        /// No copy is drawn outside this, a gathering bound (the shot gives each person their own square).
        /// Distance never gates who is heard.
        public const float LocalRange = 8f;

        /// <summary>
        /// 32767 / 4095.875 = 8.0, so a short covers exactly ±8 m in steps of about 0.24 mm. PutI16
        /// clamps anything further out; it never wraps.
        /// </summary>
        const float PosScale = 4095.875f;   // within ±8 m, ~0.25 mm
        /// <summary>
        /// Fits a short: ±32.767 rad in steps of 1 mrad.
        /// </summary>
        const float CurlScale = 1000f;  // within ±32 rad, 1 mrad
        /// <summary>
        /// ±327.67 in steps of 0.01.
        /// </summary>
        const float FlexScale = 100f;   // ±300, 0.01
        /// <summary>
        /// Written unsigned, so speed runs from 0 to 655.35.
        /// </summary>
        const float SpeedScale = 100f;
        /// <summary>
        /// Fits a short: ±327.67 m/s per axis.
        /// </summary>
        const float VelScale = 100f;    // horizontal metres per second (the walk that gait cycles off)
        const float InvSqrt2 = 0.70710677f;
        /// <summary>
        /// The step count is even, so the midpoint 524287 is a whole code and a zero component
        /// round-trips exactly. The top code, 1048575, is never produced.
        /// </summary>
        const float Steps20 = 1048574f;

        /// The bone map the layout packs bytes for, as a checksum over the 22 bone names in order; a copy
        /// built against a unit with a different count or names cannot be decoded and is refused, not
        /// reinterpreted.
        public static readonly uint SchemaNamesHash = NamesHash(RigSkeleton.BoneNames, 1, 22);

        /// <summary>
        /// FNV-1a, 32 bits, over the UTF-8 bytes. The "\n" after each name keeps {"ab","c"} and
        /// {"a","bc"} apart, and reordering the names changes the hash. It reads names[first]
        /// through names[first + count - 1].
        /// </summary>
        public static uint NamesHash(string[] names, int first, int count)
        {
            uint h = 2166136261u;
            for (int i = first; i < first + count; i++)
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(names[i] + "\n");
                for (int j = 0; j < bytes.Length; j++) { h ^= bytes[j]; h *= 16777619u; }
            }
            return h;
        }

        /// <summary>
        /// Any mode other than OnFoot or Riding is sized as Hidden.
        /// </summary>
        public static int SizeOf(SnapshotMode m) => m == SnapshotMode.OnFoot ? OnFootBytes
                                                   : m == SnapshotMode.Riding ? RidingBytes : HiddenBytes;

        /// A link opens with one of these so the two ends can decide whether their bytes mean the same
        /// thing; nothing about a person is in it, only the layout.
        public static byte[] HeaderBytes(SnapshotHeader h)
        {
            byte[] r = System.Text.Encoding.UTF8.GetBytes(h.rider ?? "");
            byte[] w = System.Text.Encoding.UTF8.GetBytes(h.wearing ?? "");
            // Each string is cut to its first 4000 UTF-8 bytes. Its prefix carries the cut length,
            // so the prefix always fits a ushort and ReadHeader reads back exactly these bytes.
            int rl = Math.Min(r.Length, 4000), wl = Math.Min(w.Length, 4000);
            // 24 fixed bytes plus the two strings. With both strings empty the header is 24 bytes,
            // the smallest ReadHeader accepts.
            var b = new byte[4 + 2 + 2 + 4 + 4 + 4 + 2 + rl + 2 + wl];
            int p = 0;
            // Every integer is little-endian, low byte first and written byte by byte, so the
            // host's byte order plays no part.
            PutU32(b, ref p, Magic); PutU16(b, ref p, (ushort)h.schema); PutU16(b, ref p, (ushort)h.boneCount);
            PutU32(b, ref p, h.namesHash); PutF32(b, ref p, h.tickSeconds);
            for (int k = 0; k < 4; k++) b[p++] = 0;   // reserved
            PutU16(b, ref p, (ushort)rl); Buffer.BlockCopy(r, 0, b, p, rl); p += rl;
            PutU16(b, ref p, (ushort)wl); Buffer.BlockCopy(w, 0, b, p, wl); p += wl;
            return b;
        }

        /// Reads one from `buf` at `pos`, advancing it. `error` says why a file could not be read, in a
        /// sentence a player could see.
        public static bool ReadHeader(byte[] buf, ref int pos, out SnapshotHeader h, out string error)
        {
            h = null; error = "";
            if (buf == null || buf.Length - pos < 24) { error = "too short for a header"; return false; }
            // Reads use a local cursor. `pos` moves only on success, so a refused header leaves
            // the caller's position unchanged and `h` null.
            int p = pos;
            uint magic = GetU32(buf, ref p);
            if (magic != Magic) { error = "not a rider snapshot stream (magic " + magic.ToString("X8") + ")"; return false; }
            int schema = GetU16(buf, ref p); int bones = GetU16(buf, ref p); uint hash = GetU32(buf, ref p);
            if (schema != Schema) { error = "rig schema " + schema + " is not known here (this build reads " + Schema + ")"; return false; }
            if (bones != 22) { error = "bone count " + bones + " (schema 1 has " + 22 + ")"; return false; }
            if (hash != SchemaNamesHash) { error = "the bone names differ (hash " + hash.ToString("X8") + ", here " + SchemaNamesHash.ToString("X8") + ")"; return false; }
            var x = new SnapshotHeader { schema = schema, boneCount = bones, namesHash = hash };
            // The second read skips the four reserved bytes; their value is not checked.
            x.tickSeconds = GetF32(buf, ref p); GetU32(buf, ref p);
            // The +2 keeps room for the `wearing` length that follows.
            int rl = GetU16(buf, ref p); if (buf.Length - p < rl + 2) { error = "the header is cut short"; return false; }
            x.rider = System.Text.Encoding.UTF8.GetString(buf, p, rl); p += rl;
            int wl = GetU16(buf, ref p); if (buf.Length - p < wl) { error = "the header is cut short"; return false; }
            x.wearing = System.Text.Encoding.UTF8.GetString(buf, p, wl); p += wl;
            h = x; pos = p;
            return true;
        }

        /// <summary>
        /// No bounds check here: `buf` needs SizeOf(s.mode) bytes from `pos`. Returns the index
        /// past the last byte, i.e. pos + 8, 28 or 142.
        /// </summary>
        public static int Pack(RiderSnapshot s, byte[] buf, int pos)
        {
            int p = pos;
            buf[p++] = (byte)s.mode; buf[p++] = s.resetCount;
            // Outside Riding the ride state and flags byte go out as 0, and Unpack ignores them
            // there.
            buf[p++] = s.mode == SnapshotMode.Riding ? s.rideState : (byte)0;
            buf[p++] = (byte)(s.mode == SnapshotMode.Riding && s.airborne ? 1 : 0);
            PutF32(buf, ref p, s.time);
            if (s.mode == SnapshotMode.Hidden) return p;
            PutF32(buf, ref p, s.rootPosition.x); PutF32(buf, ref p, s.rootPosition.y); PutF32(buf, ref p, s.rootPosition.z);
            if (s.mode == SnapshotMode.OnFoot)
            {
                // The copy gaits its own walk off the speed; the heading turns it, the position above is
                // the walk's own and wins over the feet motion (Pose.ApplyFoot). OnFootLocal has no
                // movement to speak of and ignores both.
                PutU16(buf, ref p, (ushort)Mathf.RoundToInt(Mathf.Repeat(s.heading, 360f) / 360f * 65536f));
                PutPos(buf, ref p, s.velocity, VelScale);
                return p;
            }
            PutU64(buf, ref p, PackRoot(s.rootRotation));
            PutPos(buf, ref p, s.hipsPosition, PosScale);
            for (int i = 0; i < 22; i++) PutRot(buf, ref p, s.bones[i]);
            PutI16(buf, ref p, s.curlLeft * CurlScale);
            PutI16(buf, ref p, s.curlRight * CurlScale);
            PutPos(buf, ref p, s.boardPosition, PosScale);
            PutRot(buf, ref p, s.boardRotation);
            PutI16(buf, ref p, s.flexNose * FlexScale);
            PutI16(buf, ref p, s.flexTail * FlexScale);
            PutU16(buf, ref p, (ushort)Mathf.Clamp(Mathf.RoundToInt(s.speed * SpeedScale), 0, 65535));
            return p;
        }

        /// False if `buf` does not hold a whole snapshot at `pos`, or hold one that is this link's product.
        public static bool Unpack(byte[] buf, ref int pos, RiderSnapshot s)
        {
            if (buf.Length - pos < HiddenBytes) return false;
            byte m = buf[pos];
            // Only 0–2 pass. The check comes before the cast, so an unknown byte is never sized as
            // Hidden by SizeOf.
            if (m > 2) return false;                     // a byte this build does not know is not a pose
            var mode = (SnapshotMode)m;
            if (buf.Length - pos < SizeOf(mode)) return false;
            // Every refusal happens above this point, before `s` or `pos` is written.
            int p = pos + 1;
            s.mode = mode; s.resetCount = buf[p++];
            byte rideState = buf[p++];
            byte flags = buf[p++];
            s.time = GetF32(buf, ref p);
            if (mode == SnapshotMode.Hidden) { pos = p; return true; }
            s.rootPosition = new Vector3(GetF32(buf, ref p), GetF32(buf, ref p), GetF32(buf, ref p));
            // OnFoot fills only these fields. Hips, bones, board, curls, flexes, ride state and
            // airborne keep what `s` already held.
            if (mode == SnapshotMode.OnFoot)
            {
                s.heading = GetU16(buf, ref p) / 65536f * 360f;
                s.velocity = GetPos(buf, ref p, VelScale);
                // The root becomes pure yaw from the heading. Speed is the horizontal velocity's
                // length: (3, 0, 4) gives 5.
                s.rootRotation = Quaternion.Euler(0f, s.heading, 0f);
                s.speed = new Vector3(s.velocity.x, 0f, s.velocity.z).magnitude;
                pos = p; return true;
            }
            s.rideState = rideState; s.airborne = (flags & 1) != 0;
            s.rootRotation = UnpackRoot(GetU64(buf, ref p));
            s.hipsPosition = GetPos(buf, ref p, PosScale);
            for (int i = 0; i < 22; i++) s.bones[i] = GetRot(buf, ref p);
            s.curlLeft = GetI16(buf, ref p) / CurlScale;
            s.curlRight = GetI16(buf, ref p) / CurlScale;
            s.boardPosition = GetPos(buf, ref p, PosScale);
            s.boardRotation = GetRot(buf, ref p);
            s.flexNose = GetI16(buf, ref p) / FlexScale;
            s.flexTail = GetI16(buf, ref p) / FlexScale;
            s.speed = GetU16(buf, ref p) / SpeedScale;
            pos = p; return true;
        }

        /// 32 bits: the dropped component (2), then three at 10 bits over ±0.7071, ~1.4 mrad. Exact for
        /// the composed rotations this is used on; (0,0,0,1) when the input is degenerate, so garbage in
        /// is a straight pose out and not a NaN in the model.
        public static uint PackRotation(Quaternion q)
        {
            Largest(q, out int big, out float a, out float b, out float c);
            return ((uint)big << 30) | (Q10(a) << 20) | (Q10(b) << 10) | Q10(c);
        }

        public static Quaternion UnpackRotation(uint v) => Rebuild((int)(v >> 30),
            D10((v >> 20) & 1023u), D10((v >> 10) & 1023u), D10(v & 1023u));

        /// <summary>
        /// Maps ±1/√2 onto 0..1022. A zero component encodes as 511 exactly, so it survives the
        /// trip, and code 1023 is never produced. Once the largest component is dropped, the other
        /// three of a unit quaternion stay within ±1/√2. One step is 2·0.7071/1022 ≈ 0.00138.
        /// </summary>
        static uint Q10(float v) => (uint)Mathf.Clamp(Mathf.RoundToInt((v / InvSqrt2 * 0.5f + 0.5f) * 1022f), 0, 1022);
        static float D10(uint q) => (q / 1022f - 0.5f) * 2f * InvSqrt2;

        /// 62 bits, for the root: the board's orientation is what sells the mute footage, so it is not the
        /// part of the pose that gets coarse.
        public static ulong PackRoot(Quaternion q)
        {
            Largest(q, out int big, out float a, out float b, out float c);
            // `big` sits in bits 60–61 with three 20-bit fields below it; the top two bits stay
            // zero.
            return ((ulong)big << 60) | ((ulong)Q20(a) << 40) | ((ulong)Q20(b) << 20) | Q20(c);
        }

        public static Quaternion UnpackRoot(ulong v) => Rebuild((int)(v >> 60),
            D20((uint)(v >> 40) & 1048575u), D20((uint)(v >> 20) & 1048575u), D20((uint)v & 1048575u));

        static uint Q20(float v) => (uint)Mathf.Clamp(Mathf.RoundToInt((v / InvSqrt2 * 0.5f + 0.5f) * Steps20), 0, 1048574);
        /// <summary>
        /// Decoded in double, using the float value of 1/√2 so that it matches the constant Q20
        /// divides by.
        /// </summary>
        static float D20(uint q) => (float)((q / 1048574.0 - 0.5) * 2.0 * 0.7071067690849304);

        /// The dropped component is positive and the three left over are flipped with it (q and -q are
        /// one orientation). `big` is the largest |component|; on a tie the earlier one wins.
        static void Largest(Quaternion q, out int big, out float a, out float b, out float c)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            float n = Mathf.Sqrt(x * x + y * y + z * z + w * w);
            // !(n > 1e-6f) also catches NaN, since every comparison with NaN is false. Such input,
            // like an infinite norm, is replaced by the identity.
            if (!(n > 1e-6f) || float.IsInfinity(n)) { x = y = z = 0f; w = 1f; n = 1f; }
            // Normalising first keeps the three remaining components inside ±1/√2, the range Q10
            // and Q20 cover.
            x /= n; y /= n; z /= n; w /= n;
            big = 0; float bv = Mathf.Abs(x);
            // A strict > means a tie keeps the earlier index.
            if (Mathf.Abs(y) > bv) { big = 1; bv = Mathf.Abs(y); }
            if (Mathf.Abs(z) > bv) { big = 2; bv = Mathf.Abs(z); }
            if (Mathf.Abs(w) > bv) { big = 3; }
            // Flipping all four so the dropped component is positive lets Rebuild restore it with
            // a plain square root.
            float sign = (big == 0 ? x : big == 1 ? y : big == 2 ? z : w) < 0f ? -1f : 1f;
            switch (big)
            {
                case 0: a = y; b = z; c = w; break;
                case 1: a = x; b = z; c = w; break;
                case 2: a = x; b = y; c = w; break;
                default: a = x; b = y; c = z; break;
            }
            a *= sign; b *= sign; c *= sign;
        }

        static Quaternion Rebuild(int big, float a, float b, float c)
        {
            // Rounding can push the three squares past 1. Max(0, …) keeps that from becoming the
            // square root of a negative, i.e. NaN.
            float rest = Mathf.Sqrt(Mathf.Max(0f, 1f - a * a - b * b - c * c));
            switch (big)
            {
                // The constructor order is x, y, z, w; the rebuilt component goes back into slot
                // `big`.
                case 0: return new Quaternion(rest, a, b, c);
                case 1: return new Quaternion(a, rest, b, c);
                case 2: return new Quaternion(a, b, rest, c);
                default: return new Quaternion(a, b, c, rest);
            }
        }

        /// The arc between two unit orientations, for the tests and the feel check (degrees).
        public static float AngleDeg(Quaternion p, Quaternion q)
        {
            double a = p.w, b = p.x, c = p.y, d = p.z, e = q.w, f = q.x, g = q.y, h = q.z;
            double pn = Math.Sqrt(a * a + b * b + c * c + d * d), qn = Math.Sqrt(e * e + f * f + g * g + h * h);
            if (pn < 1e-12 || qn < 1e-12) return 0f;
            double dot = a * e + b * f + c * g + d * h;
            double rx = a * f - b * e - c * h + d * g, ry = a * g + b * h - c * e - d * f, rz = a * h - b * g + c * f - d * e;
            double rn = Math.Sqrt(rx * rx + ry * ry + rz * rz);
            // |dot| makes q and −q read as 0°. Atan2 of the relative rotation's vector length
            // against its scalar part stays accurate near 0°, and the ratio does not depend on the
            // inputs being normalised. The result is 0..180.
            return (float)(2.0 * Math.Atan2(rn, Math.Abs(dot)) * 180.0 / Math.PI);
        }

        static void PutRot(byte[] b, ref int p, Quaternion q) => PutU32(b, ref p, PackRotation(q));
        static Quaternion GetRot(byte[] b, ref int p) => UnpackRotation(GetU32(b, ref p));

        static void PutPos(byte[] b, ref int p, Vector3 v, float scale)
        {
            PutI16(b, ref p, v.x * scale); PutI16(b, ref p, v.y * scale); PutI16(b, ref p, v.z * scale);
        }

        static Vector3 GetPos(byte[] b, ref int p, float scale)
            => new Vector3(GetI16(b, ref p) / scale, GetI16(b, ref p) / scale, GetI16(b, ref p) / scale);

        static void PutI16(byte[] b, ref int p, float v)
        {
            // Clamping to −32767 keeps the range symmetric; NaN is sent as 0.
            int i = float.IsNaN(v) ? 0 : Mathf.Clamp(Mathf.RoundToInt(v), short.MinValue + 1, short.MaxValue);
            PutU16(b, ref p, (ushort)(short)i);
        }

        static short GetI16(byte[] b, ref int p) => (short)GetU16(b, ref p);
        static void PutU16(byte[] b, ref int p, ushort v) { b[p++] = (byte)v; b[p++] = (byte)(v >> 8); }
        static ushort GetU16(byte[] b, ref int p) { ushort v = (ushort)(b[p] | b[p + 1] << 8); p += 2; return v; }
        static void PutU64(byte[] b, ref int p, ulong v) { PutU32(b, ref p, (uint)v); PutU32(b, ref p, (uint)(v >> 32)); }
        static ulong GetU64(byte[] b, ref int p) { ulong lo = GetU32(b, ref p); ulong hi = GetU32(b, ref p); return lo | (hi << 32); }
        static void PutU32(byte[] b, ref int p, uint v) { b[p++] = (byte)v; b[p++] = (byte)(v >> 8); b[p++] = (byte)(v >> 16); b[p++] = (byte)(v >> 24); }
        static uint GetU32(byte[] b, ref int p) { uint v = (uint)(b[p] | b[p + 1] << 8 | b[p + 2] << 16 | b[p + 3] << 24); p += 4; return v; }
        /// <summary>
        /// Sends the float's raw bits, so NaN and infinity arrive unchanged.
        /// </summary>
        static void PutF32(byte[] b, ref int p, float f) => PutU32(b, ref p, unchecked((uint)BitConverter.SingleToInt32Bits(f)));
        static float GetF32(byte[] b, ref int p) => BitConverter.Int32BitsToSingle((int)GetU32(b, ref p));
    }
}
