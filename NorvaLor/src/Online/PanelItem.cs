using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// One drawn item of a panel list: its kind, rectangle and colour; for a label the text, pixel
    /// size, pen x, baseline and ink rectangle; for an icon its shape, sign, directions and state.
    /// Slot and On say which row and block it belongs to.
    /// </summary>
    public struct PanelItem
    {
        public PanelKind Kind;
        public Rect R;
        public Color32 Colour;
        public float Line;
        public float Turn;
        public int Slot;
        public int On;

        public string Text;
        public int Px;
        public float X;
        public float Baseline;
        public Rect Ink;

        public IconShape Shape;
        public FaceSign Sign;
        public int Dir;
        public bool Pressed;
        public bool Check;
    }
}
