// Stand-in for Rive.Utils.DebugLogger: the logger the Rive runtime writes to.
namespace Rive.Utils
{
    public static class DebugLogger
    {
        public static IDebugLogger Instance { get; set; }
    }
}
