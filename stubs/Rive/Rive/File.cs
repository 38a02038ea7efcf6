// Stand-in for Rive.File: a Rive file. The stand-in reads the plainest text the project ships in place of a
// .riv (UTF-8, one statement a line, '#' starts a comment line, fields split on spaces, a last text field takes
// the rest of the line; a first line "RIVE" is the header a .riv starts with):
//   artboard NAME WIDTH HEIGHT          an artboard; what follows belongs to it (NAME may hold spaces: the
//                                       last two fields are the size)
//   statemachine NAME                   a state machine of the artboard
//   viewmodel NAME                      the artboard's default view model (named after the artboard if absent)
//   property NAME TYPE [VALUE]          a view-model property: TYPE string|number|boolean|trigger|color|enum;
//                                       VALUE a string's text, a number, true/false, #RRGGBBAA, an enum value
//   enum NAME VALUE1,VALUE2,...         a view-model enum (a property of type enum takes the enum of its name
//                                       when there is one, else its own value only)
//   text RUN VALUE                      a text run of the artboard with its text
//   asset font|image|audio NAME BYTES   an embedded asset offered to the loader callback
// Anything else fails the load (Load answers null and logs through Rive.Utils.DebugLogger).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Rive
{
    public sealed class File : IDisposable
    {
        public delegate bool CustomAssetLoaderCallback(EmbeddedAssetReference assetReference);

        internal readonly List<ArtboardData> m_Artboards = new List<ArtboardData>();
        internal readonly List<ViewModelEnumData> m_Enums = new List<ViewModelEnumData>();
        internal readonly List<EmbeddedAssetReference> m_Assets = new List<EmbeddedAssetReference>();

        internal sealed class ArtboardData
        {
            internal string name, viewModel;
            internal float width, height;
            internal readonly List<string> stateMachines = new List<string>();
            internal readonly List<(string name, ViewModelDataType type, string value)> properties = new List<(string, ViewModelDataType, string)>();
            internal readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        }

        public uint ArtboardCount => (uint)m_Artboards.Count;
        public int ViewModelCount => m_Artboards.Count;
        public IReadOnlyList<ViewModelEnumData> ViewModelEnums => m_Enums;

        public static File Load(byte[] bytes, CustomAssetLoaderCallback customAssetLoaderCallback = null)
        {
            try
            {
                File f = Parse(Encoding.UTF8.GetString(bytes ?? new byte[0]));
                if (customAssetLoaderCallback != null) foreach (EmbeddedAssetReference a in f.m_Assets) customAssetLoaderCallback(a);
                return f;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                Utils.DebugLogger.Instance?.LogError("Failed to load the Rive file: " + e.Message);
                return null;
            }
        }

        static File Parse(string text)
        {
            var f = new File();
            ArtboardData art = null;
            int line = 0;
            foreach (string raw in text.Split('\n'))
            {
                line++;
                string l = raw.Trim();
                if (l.Length == 0 || l[0] == '#' || (line == 1 && l == "RIVE")) continue;
                string[] p = l.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                string Rest(int i) => i < p.Length ? string.Join(" ", p, i, p.Length - i) : "";
                switch (p[0])
                {
                    case "artboard":
                        string[] b = l.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (b.Length < 4) throw new FormatException("line " + line + ": artboard NAME WIDTH HEIGHT");
                        art = new ArtboardData { name = string.Join(" ", b, 1, b.Length - 3), width = float.Parse(b[^2], CultureInfo.InvariantCulture), height = float.Parse(b[^1], CultureInfo.InvariantCulture) };
                        f.m_Artboards.Add(art);
                        break;
                    case "enum":
                        if (p.Length < 3) throw new FormatException("line " + line + ": enum NAME VALUES");
                        f.m_Enums.Add(new ViewModelEnumData(p[1], Rest(2).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
                        break;
                    case "asset":
                        if (p.Length < 4) throw new FormatException("line " + line + ": asset KIND NAME BYTES");
                        EmbeddedAssetType kind = Enum.Parse<EmbeddedAssetType>(p[1], true);
                        EmbeddedAssetReference a = kind == EmbeddedAssetType.Font ? new FontEmbeddedAssetReference() : new EmbeddedAssetReference();
                        a.AssetType = kind; a.Name = p[2]; a.Id = (uint)f.m_Assets.Count; a.EmbeddededBytesSize = uint.Parse(p[3], CultureInfo.InvariantCulture);
                        f.m_Assets.Add(a);
                        break;
                    default:
                        if (art == null) throw new FormatException("line " + line + ": '" + p[0] + "' before any artboard");
                        string[] q = l.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                        switch (q[0])
                        {
                            case "statemachine": if (q.Length < 2) throw new FormatException("line " + line); art.stateMachines.Add(q[1]); break;
                            case "viewmodel": if (q.Length < 2) throw new FormatException("line " + line); art.viewModel = q[1]; break;
                            case "property":
                                if (q.Length < 3) throw new FormatException("line " + line + ": property NAME TYPE [VALUE]");
                                ViewModelDataType t = Enum.Parse<ViewModelDataType>(q[2], true);
                                art.properties.Add((q[1], t, q.Length > 3 ? q[3] : null));
                                break;
                            case "text":
                                string[] r = l.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                                if (r.Length < 2) throw new FormatException("line " + line + ": text RUN VALUE");
                                art.texts[r[1]] = r.Length > 2 ? r[2] : "";
                                break;
                            default: throw new FormatException("line " + line + ": unknown statement '" + q[0] + "'");
                        }
                        break;
                }
            }
            return f;
        }

        public Artboard Artboard(uint index) => index < m_Artboards.Count ? new Artboard(this, m_Artboards[(int)index]) : null;
        public Artboard Artboard(string name)
        {
            ArtboardData a = m_Artboards.Find(x => x.name == name);
            return a != null ? new Artboard(this, a) : null;
        }
        public ViewModel GetViewModelAtIndex(int index) => index >= 0 && index < m_Artboards.Count ? new ViewModel(this, m_Artboards[index]) : null;
        public void Dispose() { }
    }
}
