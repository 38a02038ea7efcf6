using System;
using System.Text.RegularExpressions;

namespace NorvaLor.Online.Party
{
    /// <summary>
    /// keeper://join/CODE opens a game straight into the party that made it.
    /// The invitation is a code naming a lobby, never a machine's address.
    /// 
    /// The loopback form is honoured only when the caller allows it for
    /// tests, so a link on a webpage cannot point the game at another
    /// machine.
    /// </summary>
    public static class InviteLink
    {
        public const string Scheme = "keeper";
        public const string Prefix = "keeper://join/";

        /// <summary>
        /// The same code as a web link. TryParse takes either form.
        /// </summary>
        public const string WebPrefix = "https://links.example/join/";

        /// <summary>Six letters and digits: every join code.</summary>
        static readonly Regex Code = new Regex(@"^[A-Za-z0-9]{6}$",
            RegexOptions.CultureInvariant);
        /// <summary>The loopback address the tests run against.</summary>
        static readonly Regex Loopback = new Regex(@"^127\.0\.0\.1:[0-9]{1,5}$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Empty when the code is not exactly six letters or digits; the code is uppercased, so
        /// "ab12cd" and "AB12CD" give the same link.
        /// </summary>
        public static string Make(string code)
        {
            return code != null && Code.IsMatch(code)
                ? Prefix + code.ToUpperInvariant() : "";
        }

        public static string MakeWeb(string code)
        {
            return code != null && Code.IsMatch(code)
                ? WebPrefix + code.ToUpperInvariant() : "";
        }

        /// <summary>
        /// The address is kept as given; TryParse accepts this form only with loopbackForTests.
        /// </summary>
        public static string MakeLoopback(string address)
        {
            return address != null && Loopback.IsMatch(address)
                ? Prefix + address : "";
        }

        /// <summary>
        /// The join code an invitation names, or nothing. A foreign scheme or
        /// an overlong string is refused before any parse.
        /// </summary>
        public static bool TryParse(string url, bool loopbackForTests,
            out string target)
        {
            target = "";
            // The length cap applies before trimming, so surrounding whitespace counts toward the
            // 64.
            if (string.IsNullOrEmpty(url) || url.Length > 64)
                return false;
            string text = url.Trim();
            // The web form takes only a join code, never the loopback address.
            if (text.StartsWith(WebPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string code = text.Substring(WebPrefix.Length).TrimEnd('/');
                if (!Code.IsMatch(code))
                    return false;
                target = code.ToUpperInvariant();
                return true;
            }
            int colon = text.IndexOf(':');
            // A leading colon, or no colon at all, is refused.
            if (colon <= 0 || !string.Equals(text.Substring(0, colon), Scheme,
                    StringComparison.OrdinalIgnoreCase))
                return false;
            string rest = text.Substring(colon + 1);
            // "keeper:join/CODE" without the slashes is accepted too.
            if (rest.StartsWith("//", StringComparison.Ordinal))
                rest = rest.Substring(2);
            if (!rest.StartsWith("join/", StringComparison.OrdinalIgnoreCase))
                return false;
            // Trailing slashes are dropped, and a join code is tried before the loopback form.
            rest = rest.Substring(5).TrimEnd('/');
            if (Code.IsMatch(rest))
            {
                target = rest.ToUpperInvariant();
                return true;
            }
            if (loopbackForTests && Loopback.IsMatch(rest))
            {
                target = rest;
                return true;
            }
            return false;
        }
    }
}
