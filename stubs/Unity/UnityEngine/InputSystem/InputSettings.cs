// Stand-in for UnityEngine.InputSystem.InputSettings: input settings, kept.
namespace UnityEngine.InputSystem
{
    public class InputSettings
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices = 0, ResetAndDisableAllDevices = 1, IgnoreFocus = 2 }
        public enum UpdateMode { ProcessEventsInDynamicUpdate = 1, ProcessEventsInFixedUpdate = 2, ProcessEventsManually = 3 }
    /// <summary>
    /// This is only stored here, whereas Unity uses it to decide what happens to devices when focus
    /// is lost.
    /// </summary>
    public BackgroundBehavior backgroundBehavior { get; set; }
    public UpdateMode updateMode { get; set; } = UpdateMode.ProcessEventsInDynamicUpdate;
    }
}
