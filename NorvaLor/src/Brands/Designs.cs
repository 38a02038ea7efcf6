/*
 * Loads the list of board designs from a JSON text resource the first time All is read, and keeps
 * that list for the rest of the run. Lookups search it by id. Deck words are the id prefixed with
 * "design:", and DeckPicture strips that prefix and returns the deck texture only for a design
 * that is switched on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Brands
{
    public static class Designs
    {
        public const string DeckPrefix = "design:";

        [System.Serializable]
        public sealed class Design
        {
            public string id;
            public string name;
            public string[] card;
            public bool on = true;

            /// <summary>
            /// Always returns three colours, cycling through card by index, so one entry gives
            /// three copies and two entries give A, B, A. Only "#RRGGBB" parses; alpha is forced
            /// opaque, so "#FF8800" becomes 0xFFFF8800. A missing or malformed entry gives
            /// 0xFF111114.
            /// </summary>
            public uint[] CardColours()
            {
                var c = new uint[3];
                for (int i = 0; i < 3; i++)
                {
                    var hex = card != null && card.Length > 0 ? card[i % card.Length] : null;
                    uint v;
                    c[i] = (uint)(hex != null && hex.Length == 7 && hex[0] == '#' &&
                                  uint.TryParse(hex.Substring(1), System.Globalization.NumberStyles.HexNumber,
                                      System.Globalization.CultureInfo.InvariantCulture, out v)
                        ? (v | 0xFF000000u) : 0xFF111114u);
                }
                return c;
            }
        }

        [System.Serializable]
        private sealed class File
        {
            public List<Design> designs;
        }

        private static List<Design> all;

        public static IReadOnlyList<Design> All
        {
            get
            {
                // The list is cached even when the resource is missing or unreadable, so a failed
                // load is not retried.
                if (all != null) return all;
                all = new List<Design>();
                var asset = Resources.Load<TextAsset>("Designs/designs");
                try
                {
                    var file = asset != null ? JsonUtility.FromJson<File>(asset.text) : null;
                    if (file?.designs != null)
                        foreach (var d in file.designs)
                            if (d != null && !string.IsNullOrEmpty(d.id))
                                all.Add(d);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[Designs] designs.json unreadable: " + e.Message);
                }
                return all;
            }
        }

        public static List<Design> On()
        {
            var r = new List<Design>();
            foreach (var d in All)
                if (d.on) r.Add(d);
            return r;
        }

        public static bool IsOn(string id)
        {
            foreach (var d in All)
                if (d.id == id) return d.on;
            return false;
        }

        public static string BoardId(string id) => "board." + id;
        public static string DeckWord(string id) => DeckPrefix + id;

        public static Texture2D Sticker(string id)
            => Resources.Load<Texture2D>("Designs/" + id + "_sticker");

        public static Texture2D DeckPicture(string word)
        {
            if (word == null || !word.StartsWith(DeckPrefix, System.StringComparison.Ordinal)) return null;
            var id = word.Substring(DeckPrefix.Length);
            // Unknown ids and designs switched off both give null.
            if (!IsOn(id)) return null;
            return Resources.Load<Texture2D>("Designs/Decks/" + id);
        }
    }
}
