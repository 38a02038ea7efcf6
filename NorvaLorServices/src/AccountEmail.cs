using System;

namespace NorvaLor.Services
{
    /// <summary>The account's email as the service keeps it, and when it is to be handed in.</summary>
    public static class AccountEmail
    {
        /// <summary>Trimmed and lower-cased; null when it is not one address (no '@' between text, or a space in it).</summary>
        public static string Clean(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return null;
            string e = email.Trim().ToLowerInvariant();
            int at = e.IndexOf('@');
            if (at <= 0 || at != e.LastIndexOf('@') || at == e.Length - 1 || e.IndexOf(' ') >= 0 || e.Length > 254) return null;
            return e;
        }

        /// <summary>An address is sent once: when there is one and it is not the one already handed in.</summary>
        public static bool ToSend(string email, string sent)
        {
            return email != null && !string.Equals(email, sent, StringComparison.Ordinal);
        }
    }
}
