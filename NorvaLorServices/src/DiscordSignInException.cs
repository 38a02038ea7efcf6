using System;

namespace NorvaLor.Services
{
    /// <summary>A Discord sign-in that did not finish: the player said no, or it ran out of time. The message is for the player.</summary>
    public sealed class DiscordSignInException : Exception
    {
        public readonly bool Timeout;

        public DiscordSignInException(string message, bool timeout) : base(message)
        {
            Timeout = timeout;
        }
    }
}
