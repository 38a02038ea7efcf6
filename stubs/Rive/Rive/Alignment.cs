// Stand-in for Rive.Alignment: where an artboard sits in its box.
namespace Rive
{
    public sealed class Alignment
    {
        public float X { get; }
        public float Y { get; }
        Alignment(float x, float y) { X = x; Y = y; }
        public static Alignment TopLeft => new Alignment(-1, -1);
        public static Alignment TopCenter => new Alignment(0, -1);
        public static Alignment TopRight => new Alignment(1, -1);
        public static Alignment CenterLeft => new Alignment(-1, 0);
        public static Alignment Center => new Alignment(0, 0);
        public static Alignment CenterRight => new Alignment(1, 0);
        public static Alignment BottomLeft => new Alignment(-1, 1);
        public static Alignment BottomCenter => new Alignment(0, 1);
        public static Alignment BottomRight => new Alignment(1, 1);
    }
}
