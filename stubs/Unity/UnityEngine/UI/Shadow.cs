// Stand-in for UnityEngine.UI.Shadow: a UI graphic's drop shadow (kept, draws nothing).
namespace UnityEngine.UI
{
    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}
