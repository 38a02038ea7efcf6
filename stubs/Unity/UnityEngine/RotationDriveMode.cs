// Stand-in for UnityEngine.RotationDriveMode: how a joint drives rotation.
namespace UnityEngine
{
    public enum RotationDriveMode { XYAndZ = 0, Slerp = 1 }
}
