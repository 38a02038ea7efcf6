using System;

namespace NorvaLor.Menu
{
    // The door between this menu and the HUD's own settings: the HUD side sets
    // these four accessors. Until all four are set, MenuSettingsBridge.HasHud
    // stays false and the HUD rows are not shown.
    public static class HudSettingsHook
    {
        public static Func<float> GetSize;
        public static Action<float> SetSize;
        public static Func<bool> GetOld;
        public static Action<bool> SetOld;

        /// <summary>
        /// The HUD needs all four accessors. A half-wired HUD counts as absent, so the bridge never
        /// calls a null accessor.
        /// </summary>
        public static bool Present => GetSize != null && SetSize != null && GetOld != null && SetOld != null;
    }
}
