using System;
using System.IO;
using NorvaLor.Services;
using UnityEngine;

namespace NorvaLor.Menu
{
    // rider.json, I/O only.
    [Serializable]
    public sealed class MenuSave
    {
        public const string FileName = "rider.json";

        // Old files read with the serializer's defaults, so an old save gets an empty
        // record instead of being rejected.
        public const int CurrentVersion = 3;

        /// <summary>
        /// Write restamps this with CurrentVersion before saving, so every file it writes carries
        /// the current number.
        /// </summary>
        public int version = CurrentVersion;
        public string rider = "rider.01"; // the starter

        // The rider's own name. Empty means "not named yet".
        public string riderName = "";

        public string[] worn = new string[0];
        public string[] earned = new string[0];   // ItemDef.Id of each earned item

        public bool settingsSaved;
        public float hudSize = 120f;
        public bool oldHud;
        public bool soundOn = true;
        public int volume = 10;      // 0..10, the Settings VOLUME slider's steps (see MenuSettingsBridge)
        public bool musicOn = true;  // background tune, its own switch apart from the effects one

        public string[] ticks = new string[0];

        public string lastRunDay = "";
        public string seasonId = "";

        public string dailyKey = "";
        public string[] dailyIds = new string[0];
        public int[] dailyProgress = new int[0];
        public string weeklyKey = "";
        public string[] weeklyIds = new string[0];
        public int[] weeklyProgress = new int[0];

        public int xp;
        public int seasonXp;

        public string[] sponsors = new string[0];
        public int[] sponsorRep = new int[0];

        public string street = "";   // empty is a rider with no village yet
        public string[] introSeen = new string[0];  // screens the opening walk-in has played

        public static string DefaultPath => Path.Combine(Application.persistentDataPath, FileName);

        // With the folder layout on, the save is migrated and read from there; if that
        // fails, the single file is read as before.
        public static MenuSave Read(string path, out string why)
        {
            // The folder layout is tried only when SaveLayout.On. If it throws, the single-file
            // read below runs instead, and its why replaces any set there.
            if (SaveLayout.On && TryNewLayout(path, out var moved, out why))
            {
                return moved;
            }
            return ReadFile(path, out why);
        }

        static bool TryNewLayout(string path, out MenuSave save, out string why)
        {
            save = null;
            why = null;
            try
            {
                var note = SaveLayout.Migrate(path, int.MaxValue);
                Debug.Log($"[Menu] {note}");
                // Any why from SaveLayout.Read is passed on with true. Only an exception sends
                // Read back to the single file.
                save = SaveLayout.Read(path, out why);
                return true;
            }
            catch (Exception ex)
            {
                Debug.Log($"[Menu] the save was not moved to the new layout ({ex.Message}); read as before");
                return false;
            }
        }

        // One file's read.
        public static MenuSave ReadFile(string path, out string why)
        {
            why = null;
            try
            {
                // A missing file is the first-run case: it returns a fresh record with a why,
                // never null and never a throw.
                if (!File.Exists(path))
                {
                    why = "no save yet at " + path;
                    return new MenuSave();
                }
                var s = JsonUtility.FromJson<MenuSave>(File.ReadAllText(path));
                if (s == null)
                {
                    why = "the save at " + path + " is empty";
                    return new MenuSave();
                }
                // These guards let callers index and compare these fields with no null checks,
                // whatever the file held.
                s.worn ??= new string[0];
                s.earned ??= new string[0];
                s.ticks ??= new string[0];
                s.lastRunDay ??= "";
                s.seasonId ??= "";
                s.dailyKey ??= "";
                s.weeklyKey ??= "";
                s.dailyIds ??= new string[0];
                s.weeklyIds ??= new string[0];
                s.dailyProgress ??= new int[0];
                s.weeklyProgress ??= new int[0];
                s.sponsors ??= new string[0];
                s.sponsorRep ??= new int[0];
                s.riderName ??= "";
                s.street ??= "";
                return s;
            }
            catch (Exception e)
            {
                // Bad JSON or an I/O failure also yields a fresh record, so ReadFile never throws.
                why = "the save at " + path + " was not read (" + e.Message + ")";
                return new MenuSave();
            }
        }

        public bool Write(string path, out string error)
        {
            // Once the folder has been migrated, writes go to the folder layout.
            if (SaveLayout.On && SaveLayout.Migrated(SaveLayout.Folder(path)))
            {
                return SaveLayout.Write(this, path, out error);
            }
            error = null;
            try
            {
                var dir = Path.GetDirectoryName(path);
                // A bare file name has no directory part, so nothing is created and the path stays
                // relative.
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                version = CurrentVersion;
                // The save is written to a side file first, so a failure during the write leaves
                // the existing save as it was.
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(this, true));
                // File.Move will not replace an existing file, so the old one is deleted first.
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temp, path);
                return true;
            }
            catch (Exception e)
            {
                // Failures come back as false plus the message, so Write never throws.
                error = e.Message;
                return false;
            }
        }

        public bool HasEarned(string id) => Array.IndexOf(earned, id) >= 0;

        /// <summary>
        /// Calling this twice with the same id does nothing more: an earned id is not added again.
        /// A new id goes to the end, so earned keeps earning order.
        /// </summary>
        public void Earn(string id)
        {
            if (HasEarned(id))
                return;
            var list = new System.Collections.Generic.List<string>(earned) { id };
            earned = list.ToArray();
        }
    }

    // The Settings screen's values, an in-memory IMenuSettings.
    //
    // Factory defaults: volume 10, which MenuSettingsBridge.VolumeOf maps from masterDb 0.
    public sealed class MenuSettingsValues : IMenuSettings
    {
        public bool HasHud { get; set; } = true;
        public float HudSize { get; set; } = 120f;
        public bool OldHud { get; set; }
        public bool HasSound { get; set; }
        public bool SoundOn { get; set; } = true;
        public bool MusicOn { get; set; } = true;
        public int Volume { get; set; } = 10;
    }
}
