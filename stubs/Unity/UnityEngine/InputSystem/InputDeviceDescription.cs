// Stand-in for UnityEngine.InputSystem.Layouts.InputDeviceDescription: what a device says it is.
namespace UnityEngine.InputSystem
{
    public struct InputDeviceDescription
    {
        public string product { get; set; }
        public string manufacturer { get; set; }
        public string interfaceName { get; set; }
    }
}
