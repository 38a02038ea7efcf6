using System;
using UnityEngine;

namespace NorvaLor.Local
{
    /// <summary>What the 007 proofs publish for 001 to read: the capture size that stands for the window in batch mode, and checks of the HUD and window layout.</summary>
    public static class LocalUiDiagnostics
    {
        public static Vector2? CaptureSize;
        public static Func<bool> HudVisible;
        public static Func<bool> WindowLayout;
    }
}
