// Stand-in for UnityEngine.UI.Graphic: the base of UI graphics (kept, draws nothing).
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Texture mainTexture => null;
        /// <summary>
        /// Does nothing here; Unity queues a mesh rebuild that calls OnPopulateMesh.
        /// </summary>
        public void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        protected static Texture2D s_WhiteTexture => Texture2D.whiteTexture;
        protected virtual void OnPopulateMesh(VertexHelper vh) { }
    }
}
