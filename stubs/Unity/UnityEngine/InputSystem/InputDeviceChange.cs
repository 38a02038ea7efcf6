// Stand-in for UnityEngine.InputSystem.InputDeviceChange: what happened to a device.
namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged }
}
