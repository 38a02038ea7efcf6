// Stand-in for UnityEngine.RectInt: an integer rectangle.
namespace UnityEngine
{
    [System.Serializable]
    public struct RectInt
    {
        public int x, y, width, height;
        public RectInt(int xMin, int yMin, int width, int height) { x = xMin; y = yMin; this.width = width; this.height = height; }
        /// <summary>
        /// Plain x here; Unity returns the smaller of x and x + width.
        /// </summary>
        public int xMin => x;
        public int yMin => y;
        public int xMax => x + width;
        public int yMax => y + height;
    }
}
