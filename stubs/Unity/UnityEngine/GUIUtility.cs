// Stand-in for UnityEngine.GUIUtility: the clipboard (kept in the process) and GUI matrix helpers.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 m = Matrix4x4.Translate(pivotPoint) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-pivotPoint);
            GUI.matrix = m * GUI.matrix;
        }
    }
}
