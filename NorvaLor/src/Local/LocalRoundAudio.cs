namespace NorvaLor.Local
{
    /// <summary>Set while the local round's pause menu holds both riders; the ride sound mixes its pause from it.</summary>
    public static class LocalRoundAudio
    {
        public static bool Paused;
    }
}
