using System;

namespace NorvaLor.Feedback
{
    /// <summary>The player's sound switches: SOUND, MUSIC (-music off turns it off for the run) and the volume in steps of 3 dB, 10 = 0 dB.</summary>
    public static class SoundSettings
    {
        public static bool MusicOffByArg { get; } = Arg("-music") == "off";

        public static bool On = true;
        public static bool MusicOn = !MusicOffByArg;
        public static int Volume = 10;

        public static float VolumeDb => -(10 - Math.Min(Math.Max(Volume, 0), 10)) * 3f;

        static string Arg(string name)
        {
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }
    }
}
