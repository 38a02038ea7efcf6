// Stand-in for Rive.IDebugLogger: where the Rive runtime writes its log lines.
namespace Rive
{
    public interface IDebugLogger
    {
        void Log(string message);
        void LogWarning(string message);
        void LogError(string message);
    }
}
