using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NorvaLor.Look;
using Rive;
using File = System.IO.File;
using UnityEngine;

namespace NorvaLor.RiveUI
{
    public static class RiveFonts
    {
        /// <summary>One collection file, two faces of it. Nothing else is read from it.</summary>
        public const string SystemCollection = "/System/Library/Fonts/HelveticaNeue.ttc";
        /// <summary>
        /// These must equal a face's full or PostScript name, ignoring case, for ExtractFace to
        /// find it.
        /// </summary>
        public const string BoldFace = "Helvetica Neue Bold", MediumFace = "Helvetica Neue Medium";

        /// <summary>false (-riveOwnFonts): every file keeps the font inside it.</summary>
        public static bool Enabled = true;
        /// <summary>A face every font asset is handed, whatever its name.</summary>
        public static string Override;

        /// <summary>
        /// Built once per process. They stay null when building failed, and since read is already
        /// set, the build is never retried.
        /// </summary>
        static FontOutOfBandAsset bold, medium;
        static bool read;

        /// <summary>
        /// Which system face an asset's name should be handed: a name that starts with the
        /// prefix gets the bold face when it says bold and the medium one otherwise; every
        /// other name keeps its own font.
        /// </summary>
        public const string HandedOverPrefix = "Helvetica Neue";
        /// <summary>
        /// The prefix is matched with case. "bold" is matched anywhere, in any case. "Helvetica
        /// Neue Bold Italic" gets bold, "Helvetica Neue Light" gets medium, and "helvetica neue"
        /// keeps its own.
        /// </summary>
        public static string FaceFor(string fontAssetName)
        {
            if (fontAssetName == null || !fontAssetName.StartsWith(HandedOverPrefix, StringComparison.Ordinal)) return null;
            return fontAssetName.IndexOf("bold", StringComparison.OrdinalIgnoreCase) >= 0 ? BoldFace : MediumFace;
        }

        static readonly StringBuilder fontLine = new StringBuilder();
        /// <summary>The assets left to the file with no bytes in them, said at EndFile.</summary>
        static readonly List<string> empty = new List<string>();
        static string fileLabel;

        /// <summary>
        /// The state is static, so one file is gathered at a time. A BeginFile before EndFile drops
        /// what was gathered.
        /// </summary>
        public static void BeginFile(string label) { fileLabel = label; fontLine.Clear(); empty.Clear(); }
        public static string EndFile()
        {
            // Without a BeginFile, nothing is logged and null is returned.
            if (fileLabel == null) return null;
            var drew = fontLine.Length > 0 ? fontLine.ToString() : "none";
            string line = $"[RiveUI] fonts of {fileLabel}: {drew}";
            Debug.Log(line);
            // An asset left to the file with no bytes in it: its text draws nothing. Said only
            // where it happens; a file that keeps everything says nothing.
            foreach (var a in empty) Debug.LogWarning($"[RiveUI] {fileLabel}: the font asset \"{a}\" is left to the file but has no bytes in it: its text draws nothing");
            fileLabel = null;
            return line;
        }

        static void Say(string asset, string what)
        {
            // Outside BeginFile and EndFile, nothing is gathered.
            if (fileLabel == null) return;
            if (fontLine.Length > 0) fontLine.Append("; ");
            fontLine.Append('"').Append(asset).Append("\" ").Append(what);
        }

        static bool LeaveToFile(EmbeddedAssetReference asset, string why)
        {
            // Kept from the file: an empty one is noted for EndFile.
            uint n = asset.EmbeddededBytesSize;
            Say(asset.Name, $"the file's own ({n} bytes{(why != null ? ", " + why : "")})");
            // Empty assets are only noted while a file is open, since EndFile is the one that
            // reports them.
            if (n == 0 && fileLabel != null) empty.Add(asset.Name);
            return false;
        }

        /// <summary>
        /// The FileAssetLoader for this package: takes one only when its name says what the
        /// face is for and the Mac has it, and says otherwise so EndFile can say what a file
        /// drew with. Returns false for anything it did not take.
        /// </summary>
        public static bool LoadAsset(EmbeddedAssetReference asset)
        {
            // Assets other than fonts are refused without a word.
            if (!(asset is FontEmbeddedAssetReference font)) return false;
            if (!Enabled) return LeaveToFile(asset, "-riveOwnFonts");
            // Override reaches every font asset, whatever its name. Face knows only the two faces,
            // so any other override leaves the file's font, reported as not on this machine.
            string owed = Override ?? FaceFor(asset.Name);
            if (owed == null) return LeaveToFile(asset, null);
            var mine = Face(owed);
            if (mine == null) return LeaveToFile(asset, $"no {owed} on this machine");
            // Any Rive log line during SetFont counts as a refusal.
            using (var taken = RiveLog.Gather())
            {
                font.SetFont(mine);
                // Rive complained: the file keeps its own font.
                if (taken.Text.Length > 0) return LeaveToFile(asset, $"Rive did not take {owed}: {taken.Text}");
            }
            Say(asset.Name, $"the Mac's {owed}");
            // Outside a file, each font taken gets its own log line.
            if (fileLabel == null) Debug.Log($"[RiveUI] font \"{asset.Name}\" ({asset.EmbeddededBytesSize} bytes in the file) drawn with {owed}");
            return true;
        }

        /// <summary>
        /// The Rive font for one of the two faces, read once from the system collection. null
        /// when the collection could not be cut: the file keeps its own font.
        /// </summary>
        public static FontOutOfBandAsset Face(string name)
        {
            if (!read) ReadSystemFaces();
            return name == BoldFace ? bold : name == MediumFace ? medium : null;
        }

        /// <summary>
        /// The two faces, read from the Mac's own collection and made into Rive fonts.
        /// </summary>
        static void ReadSystemFaces()
        {
            // This is set first, so a missing or unreadable collection is tried only once.
            read = true;
            byte[] ttc;
            try
            {
                if (!File.Exists(SystemCollection)) { Debug.Log($"[RiveUI] no {SystemCollection}: the Rive files keep their own fonts"); return; }
                ttc = File.ReadAllBytes(SystemCollection);
            }
            catch (Exception e) { Debug.Log($"[RiveUI] {SystemCollection} not read ({e.Message}): the Rive files keep their own fonts"); return; }
            // Each face is built on its own, so one failing leaves the other usable.
            bold = Build(ttc, BoldFace);
            medium = Build(ttc, MediumFace);
        }

        /// <summary>
        /// Into Rive: the face cut out of the collection and loaded now; whatever Rive says
        /// while loading it counts as a rejection, and a rejected font is left out.
        /// </summary>
        static FontOutOfBandAsset Build(byte[] ttc, string name)
        {
            try
            {
                var otf = FontCollection.ExtractFace(ttc, name);
                if (otf == null) { Debug.Log($"[RiveUI] no face \"{name}\" in {SystemCollection}: the Rive files keep their own font for it"); return null; }
                var asset = OutOfBandAsset.Create<FontOutOfBandAsset>(otf);
                // The asset is kept out of the hierarchy and never saved. The same asset serves
                // every file.
                asset.hideFlags = HideFlags.HideAndDontSave;
                using (var taken = RiveLog.Gather())
                {
                    asset.Load();
                    if (taken.Text.Length > 0) { Debug.Log($"[RiveUI] Rive did not take \"{name}\" ({otf.Length} bytes; {taken.Text}): the files keep their own font for it"); return null; }
                }
                Debug.Log($"[RiveUI] {name} read from {SystemCollection}: {otf.Length} bytes");
                return asset;
            }
            catch (Exception e) { Debug.Log($"[RiveUI] \"{name}\" not built ({e.GetType().Name}: {e.Message}): the files keep their own font for it"); return null; }
        }
    }
}
