using System.Collections.Generic;

namespace NorvaLor.Look
{
    /// <summary>
    /// The player's looks as the menu draws them (unity.md 52.9, 54.4): one Toggle
    /// per atmosphere_manifest.json entry, in manifest order. Persisted through
    /// JsonUtility (public fields only — an [SerializeField]-private field round
    /// trips as its default and no error says so). The manifest's finish class
    /// rides inside which: "film" vs "64.2" is the one finish-class statement.
    ///
    /// Film (unity.md 54.16): on here, like motionBlur; this tree's look is chosen by
    /// the player. The index data (film101.cs) is not this tree's to key against
    /// (22.2); the key is fixed at "film" here deliberately.
    ///
    /// (54.8: the menu's front-door title was removed with the overlay; the inspector
    /// section still titles itself "Looks", see Title.)
    /// </summary>
    [System.Serializable]
    public sealed class LookSwitches
    {
        /// <summary>
        /// These initializers are what new LookSwitches() gives, and Read falls back to it: all on
        /// except filmGrain and softSnow. The JSON names are the field names, so a renamed field no
        /// longer picks up its kept value.
        /// </summary>
        public bool motionBlur = true;
        public bool speedCamera = true;
        public bool depthOfField = true;
        public bool reflections = true;
        public bool filmGrain;
        public bool skyline = true;
        public bool softSnow;
        public bool powder = true;
        public bool snowCut = true;
        public bool film = true;

        // Registry names (bank 22.2 where these come from: lens, speedcam, dof, light,
        // grain, skyline; the tree's own: softsnow, powder; snowcut and film, turn 54).
        public List<string> Keys()
        {
            // Names here must match the registry keys the passes register and the cases in From.
            var keys = new List<string>();
            if (motionBlur) keys.Add("lens");
            if (speedCamera) keys.Add("speedcam");
            if (depthOfField) keys.Add("dof");
            if (filmGrain) keys.Add("grain");
            if (reflections) keys.Add("light");
            if (skyline) keys.Add("skyline");
            if (softSnow) keys.Add("softsnow");
            if (powder) keys.Add("powder");
            if (snowCut) keys.Add("snowcut");
            if (film) keys.Add("film");
            return keys;
        }

        // The inspector's sync: the player's names mapped back to the switches
        // (unity.md 54.17, by the pose helper's own pattern). A name
        // no switch carries is dropped; an empty set leaves every switch off.
        public static LookSwitches From(IEnumerable<string> keys)
        {
            // Starts all off, unlike the initializers, so only the keys given turn switches on.
            var s = new LookSwitches
            {
                motionBlur = false, speedCamera = false, depthOfField = false,
                reflections = false, filmGrain = false, skyline = false,
                softSnow = false, powder = false, snowCut = false, film = false,
            };
            // keys must not be null. Keys with no switch here (e.g. "night", "worklamp") are
            // skipped, so From(s.Keys()) reproduces s.
            foreach (var k in keys)
                switch (k)
                {
                    case "lens": s.motionBlur = true; break;
                    case "speedcam": s.speedCamera = true; break;
                    case "dof": s.depthOfField = true; break;
                    case "light": s.reflections = true; break;
                    case "grain": s.filmGrain = true; break;
                    case "skyline": s.skyline = true; break;
                    case "softsnow": s.softSnow = true; break;
                    case "powder": s.powder = true; break;
                    case "snowcut": s.snowCut = true; break;
                    case "film": s.film = true; break;
                }
            return s;
        }
    }
}
