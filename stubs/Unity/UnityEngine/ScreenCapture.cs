// Stand-in for UnityEngine.ScreenCapture: a capture of the screen (nothing is drawn: a blank picture of the screen's size).
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
        public static void CaptureScreenshot(string filename) => System.IO.File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeToPNG());
        public static void CaptureScreenshot(string filename, int superSize) => CaptureScreenshot(filename);
    }
}
