// Stand-in for UnityEngine.UI.Graphic: the base of UI graphics (kept, draws nothing).
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Texture mainTexture => null;
        protected virtual void OnPopulateMesh(VertexHelper vh) { }
    }
}
