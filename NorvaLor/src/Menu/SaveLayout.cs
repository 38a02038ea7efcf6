using System.IO;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The save's folder layout: beside rider.json, a folder of the same name ("rider") that holds
    /// the save once it has been moved there. Off, the single file is the save (MenuSave.Read and
    /// Write look here only when On).
    /// </summary>
    public static class SaveLayout
    {
        public static bool On { get; set; }

        /// <summary>The folder the save at path moves into: its name without the extension.</summary>
        public static string Folder(string path) =>
            Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path));

        /// <summary>Whether the folder holds a moved save.</summary>
        public static bool Migrated(string folder) => File.Exists(Path.Combine(folder, MenuSave.FileName));

        /// <summary>Moves the single file into its folder, when its version is at most upTo; says
        /// what was done. Throws when the file can't be read or is newer.</summary>
        public static string Migrate(string path, int upTo)
        {
            string folder = Folder(path);
            if (Migrated(folder)) return "the save is in " + folder;
            if (!File.Exists(path)) return "no save at " + path + " to move; a new one goes into " + folder;
            var save = JsonUtility.FromJson<MenuSave>(File.ReadAllText(path));
            if (save == null) throw new InvalidDataException("the save at " + path + " is empty");
            if (save.version > upTo) throw new InvalidDataException("the save's version " + save.version + " is past " + upTo);
            Directory.CreateDirectory(folder);
            File.Copy(path, Path.Combine(folder, MenuSave.FileName));
            return "the save moved from " + path + " into " + folder;
        }

        /// <summary>The moved save; a fresh one with a why when it is not there yet.</summary>
        public static MenuSave Read(string path, out string why) =>
            MenuSave.ReadFile(Path.Combine(Folder(path), MenuSave.FileName), out why);

        public static bool Write(MenuSave save, string path, out string error) =>
            save.Write(Path.Combine(Folder(path), MenuSave.FileName), out error);
    }
}
