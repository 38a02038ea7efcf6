using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace NorvaLor.Online.Match.Net
{
    /// <summary>
    /// The direct-IP wire, as pure functions. The TCP stream and the UDP datagrams
    /// each carry the same Match frame with a one byte kind in front, so the frame
    /// layer does not care which wire it crossed.
    /// </summary>
    public static class DirectWire
    {
        /// <summary>The port a host listens on when the joiner gives none.</summary>
        public const int DefaultPort = 47700;

        /// <summary>Past this much silence the far end is gone. The 5 s grace plus
        /// the worst a frame plus the shim's jitter leaves clear of a false drop.</summary>
        public const int SilenceLimitMs = 12000;

        /// <summary>A Match frame is at most 1 KB: its length says how many of the
        /// following bytes it is, so the length never exceeds 1 + 1023.</summary>
        public const int MaxFrame = 1024;

        /// <summary>The most a Data frame's payload may carry.</summary>
        public const int MaxPayload = MaxFrame - 1;

        /// <summary>Kind byte plus sequence, the first bytes of a reliable datagram.</summary>
        public const int DatagramHeader = 3;

        // Frame kinds, shared by the TCP stream and the UDP data datagram.
        public const byte FrameData = 1;       // body: one whole Match frame
        /// <summary>
        /// The body follows the kind byte, so a Hello on the stream is 15 bytes: length 13, kind 2,
        /// then 12 bytes of magic and token.
        /// </summary>
        public const byte FrameHello = 2;      // body: magic + the token
        public const byte FrameAccept = 3;     // body: magic + the echoed token
        public const byte FrameKeepAlive = 4;  // no body: the far end is alive
        public const byte FrameBye = 5;        // no body: the far end is closing

        // Datagram kinds.
        public const byte DatagramPair = 33;     // body: magic + token
        public const byte DatagramPairAck = 34;  // body: magic + token
        /// <summary>
        /// The sequence is big-endian, then the Match frame with its own length prefix, as
        /// DataDatagram builds it.
        /// </summary>
        public const byte DatagramData = 35;     // body: U16 seq + one Match frame

        /// <summary>Every direct message carries this, followed by the token.</summary>
        public static readonly byte[] Magic = { (byte) 'N', (byte) 'K', (byte) 'D', 1 };

        /// <summary>The magic plus the token.</summary>
        public const int TokenBodyBytes = 12;

        /// <summary>
        /// Big-endian, and only the low 16 bits of v survive: 0x1234 writes 0x12 then 0x34, and
        /// 70000 writes 4464.
        /// </summary>
        public static void PutU16(byte[] b, int at, int v)
        { b[at] = (byte) ((v >> 8) & 0xFF); b[at + 1] = (byte) (v & 0xFF); }

        /// <summary>
        /// Always 0 to 65535 and never negative, because bytes widen unsigned.
        /// </summary>
        public static int GetU16(byte[] b, int at) => (b[at] << 8) | b[at + 1];

        /// <summary>
        /// Big-endian, filled from the last byte backwards as v shifts right, so the most
        /// significant byte lands at b[at].
        /// </summary>
        public static void PutU64(byte[] b, int at, ulong v)
        { for (int i = 7; i >= 0; i--) { b[at + i] = (byte) (v & 0xFF); v >>= 8; } }

        /// <summary>
        /// The inverse of PutU64: reads eight bytes, most significant first.
        /// </summary>
        public static ulong GetU64(byte[] b, int at)
        { ulong v = 0; for (int i = 0; i < 8; i++) v = (v << 8) | b[at + i]; return v; }

        /// <summary>One length-prefixed frame: U16 length, then the kind, then the body.</summary>
        public static byte[] Frame(byte kind, byte[] body = null, int offset = 0, int count = -1)
        {
            // A count of -1 means the whole body, and a null body then gives an empty frame. A
            // positive count needs a non-null body for the copy.
            if (count < 0) count = body != null ? body.Length : 0;
            // Three header bytes: a U16 length and the kind. A 12 byte body makes a 15 byte array.
            var f = new byte[3 + count];
            // The length counts the kind byte and the body but not its own two bytes: a 12 byte
            // body writes 13.
            PutU16(f, 0, 1 + count);
            f[2] = kind;
            if (count > 0) Buffer.BlockCopy(body, offset, f, 3, count);
            return f;
        }

        /// <summary>The body a Hello and an Accept both carry: magic plus token.</summary>
        public static byte[] TokenBody(ulong token)
        {
            // Four magic bytes, then the token big-endian at offset 4, for 12 in all.
            var b = new byte[TokenBodyBytes];
            Buffer.BlockCopy(Magic, 0, b, 0, Magic.Length);
            PutU64(b, 4, token);
            return b;
        }

        public static byte[] HelloFrame(ulong token) => Frame(FrameHello, TokenBody(token));

        /// <summary>Whether a received body is a valid Hello or Accept body: the
        /// right length and the magic. The token it carries is read out for the
        /// caller to compare.</summary>
        public static bool ReadTokenBody(byte[] b, int offset, int count, out ulong token)
        {
            token = 0;
            // The length must match exactly, so a longer body is refused rather than read as a
            // prefix.
            if (count != TokenBodyBytes) return false;
            // The magic is checked before the token is read, so on a false return the token stays
            // 0. Callers go by the return value, not by the token.
            for (int i = 0; i < Magic.Length; i++) if (b[offset + i] != Magic[i]) return false;
            token = GetU64(b, offset + Magic.Length);
            return true;
        }

        /// <summary>A Pair or PairAck datagram: one kind byte, magic, token.</summary>
        public static byte[] TokenDatagram(byte kind, ulong token)
        {
            // Thirteen bytes: the kind, then the token body. There is no length prefix, because
            // the datagram's own size bounds it.
            var d = new byte[1 + TokenBodyBytes];
            d[0] = kind;
            Buffer.BlockCopy(TokenBody(token), 0, d, 1, TokenBodyBytes);
            return d;
        }

        /// <summary>One reliable datagram: the datagram kind, a sender sequence number,
        /// and the Match frame, which keeps its own length prefix inside the datagram.</summary>
        public static byte[] DataDatagram(ushort seq, byte[] payload)
        {
            // Three header bytes plus the payload, which is already a framed Match frame.
            var d = new byte[DatagramHeader + payload.Length];
            d[0] = DatagramData;
            PutU16(d, 1, seq);
            Buffer.BlockCopy(payload, 0, d, DatagramHeader, payload.Length);
            return d;
        }

        /// <summary>Whether <paramref name="seq"/> is newer than <paramref name="last"/>,
        /// counting modulo 2^16, so a datagram that arrives after a newer one is
        /// dropped instead of going backwards.</summary>
        public static bool Newer(ushort seq, ushort last) => (short) (seq - last) > 0;

        /// <summary>Whether two addresses name the same host, an IPv4 address and
        /// its IPv4-mapped IPv6 form counted the same.</summary>
        public static bool SameAddress(IPAddress a, IPAddress b)
        {
            // A null never matches, not even another null.
            if (a == null || b == null) return false;
            if (a.AddressFamily == AddressFamily.InterNetworkV6 && a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            if (b.AddressFamily == AddressFamily.InterNetworkV6 && b.IsIPv4MappedToIPv6) b = b.MapToIPv4();
            return a.Equals(b);
        }

        /// <summary>Whether two endpoints are the same address and the same port,
        /// the check that decides which connection or datagram a packet belongs to.</summary>
        public static bool SameEndPoint(IPEndPoint a, IPEndPoint b)
        {
            // The same host on another port is another endpoint, so two clients behind one address
            // stay apart.
            return a != null && b != null && a.Port == b.Port && SameAddress(a.Address, b.Address);
        }

        /// <summary>
        /// Reads a host address as a person writes one: <c>203.0.113.7</c>,
        /// <c>203.0.113.7:47711</c>, a name like <c>host.example:47711</c>, or an
        /// IPv6 address, which holds colons, bare or as <c>[2001:db8::1]:47711</c>.
        /// The host may be numeric or a name. The port defaults to
        /// <c>defaultPort</c> when the text names none.
        ///
        /// Pure: it does not resolve a name. An address is syntax, and resolving
        /// belongs to whoever connects.
        /// </summary>
        public static bool TryParseAddress(string text, int defaultPort,
            out string host, out IPAddress ip, out int port, out string why)
        {
            // Every out value is cleared first, so each failure path returns null, null, 0 and a
            // reason.
            host = null; ip = null; port = 0; why = null;
            if (text == null) { why = "no address"; return false; }
            string s = text.Trim();
            if (s.Length == 0) { why = "no address"; return false; }
            // This caps the text before the character scan. The 253 limit for a name is checked
            // later.
            if (s.Length > 300) { why = "too long"; return false; }
            // This refuses control characters, spaces and anything outside printable ASCII. Since
            // the text is trimmed first, only inner spaces fail here.
            for (int i = 0; i < s.Length; i++)
                if (s[i] <= ' ' || s[i] > '~') { why = "a space or an odd character"; return false; }

            string portText = null;

            if (s[0] == '[')
            {
                // [2001:db8::1]:47711, or [2001:db8::1] alone.
                int close = s.IndexOf(']');
                if (close < 0) { why = "no closing bracket"; return false; }
                // "[]" gives an empty host, which the IPv6 parse below refuses.
                host = s.Substring(1, close - 1);
                string after = s.Substring(close + 1);
                if (after.Length > 0)
                {
                    // "[::1]x" fails here. A port must follow the bracket directly after a colon.
                    if (after[0] != ':') { why = "something after the bracket"; return false; }
                    // "[::1]:" leaves an empty port, which the port check refuses as "no port".
                    portText = after.Substring(1);
                }
                if (!IPAddress.TryParse(host, out ip) || ip.AddressFamily != AddressFamily.InterNetworkV6)
                { why = "not an IPv6 address in brackets"; return false; }
            }
            else
            {
                // More than one colon means a bare IPv6 address, which has no place
                // for a port without the brackets. A host or IPv4 address has one
                // colon at most: host:port.
                int colons = 0;
                foreach (char c in s) if (c == ':') colons++;
                // A bare IPv6 address never carries a port. "2001:db8::1:4771" reads the last
                // group as part of the address, and the default port applies.
                if (colons > 1)
                {
                    host = s;
                    if (!IPAddress.TryParse(host, out ip) || ip.AddressFamily != AddressFamily.InterNetworkV6)
                    { why = "not an IPv6 address"; return false; }
                }
                else
                {
                    int cut = s.IndexOf(':');
                    host = cut < 0 ? s : s.Substring(0, cut);
                    if (cut >= 0) portText = s.Substring(cut + 1);
                    // ":47711" has an empty host and stops here.
                    if (host.Length == 0) { why = "no host"; return false; }
                    // The four-part check matters because IPAddress.TryParse also takes short
                    // forms such as "127.1". Without it, "203.0.113" would pass as some other
                    // address. "123" counts as numeric and fails as an IPv4 address, not as a
                    // name.
                    if (LooksNumeric(host))
                    {
                        // A dotted number is the whole address or nothing: never half
                        // an address and a port mistaken for one.
                        if (host.Split('.').Length != 4 || !IPAddress.TryParse(host, out ip)
                            || ip.AddressFamily != AddressFamily.InterNetwork)
                        { why = "not an IPv4 address"; return false; }
                    }
                    else
                    {
                        // A host may be a name; resolving it is the caller's
                        // business. Its syntax is what this can check.
                        if (host.Length > 253 || Uri.CheckHostName(host) != UriHostNameType.Dns)
                        { why = "not a host name"; return false; }
                    }
                }
            }

            // With no colon the default port is used, and the range check below still applies to
            // it.
            if (portText == null)
            {
                port = defaultPort;
            }
            else
            {
                // Capping at five digits keeps int.Parse from overflowing. It also refuses
                // "000080", though that is 80.
                if (portText.Length == 0 || portText.Length > 5) { why = "no port"; return false; }
                foreach (char c in portText)
                    if (c < '0' || c > '9') { why = "the port is not a number"; return false; }
                // NumberStyles.None takes digits only, with no sign or white space, and the loop
                // above has already proved that.
                port = int.Parse(portText, NumberStyles.None, CultureInfo.InvariantCulture);
            }
            // This also applies to the default port. "0" fails here.
            if (port < 1 || port > 65535) { why = "the port is not 1 to 65535"; return false; }
            return true;
        }

        // Whether a host is written as a dotted number rather than a name. A
        // name like "host.example" is not counted as a number just because it
        // holds a dot, and any letter makes it a name.
        private static bool LooksNumeric(string h)
        {
            foreach (char c in h) if (c != '.' && (c < '0' || c > '9')) return false;
            return true;
        }
    }
}
