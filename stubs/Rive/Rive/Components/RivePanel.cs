// Stand-in for Rive.Components.RivePanel: a panel holding Rive widgets and their render picture (a blank texture of the panel's size); Tick advances its widgets' state machines.
using UnityEngine;

namespace Rive.Components
{
    public class RivePanel : MonoBehaviour
    {
        public enum PanelUpdateMode { Auto, Manual }

        RenderTexture m_Texture;

        public PanelUpdateMode UpdateMode { get; set; }
        public bool DisableEditorPreview { get; set; }
        public RenderTargetStrategy RenderTargetStrategy => GetComponent<RenderTargetStrategy>();
        public RectTransform WidgetContainer => transform as RectTransform;
        public bool IsRendering { get; private set; }
        public RenderTexture RenderTexture
        {
            get
            {
                Vector2 size = WidgetContainer.rect.size;
                int w = Mathf.Max(1, Mathf.RoundToInt(size.x)), h = Mathf.Max(1, Mathf.RoundToInt(size.y));
                if (m_Texture == null || m_Texture.width != w || m_Texture.height != h) m_Texture = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
                return m_Texture;
            }
        }

        public void SetDimensions(Vector2 dimensions) => WidgetContainer.sizeDelta = dimensions;
        /// <summary>
        /// Only a flag changes here, and the texture stays blank. In Rive, the panel then draws its
        /// widgets into its render target.
        /// </summary>
        public void StartRendering() => IsRendering = true;
        public void StopRendering() => IsRendering = false;
        public void Tick(float deltaTime)
        {
            foreach (RiveWidget w in GetComponentsInChildren<RiveWidget>()) w.Advance(deltaTime);
        }

        void Update()
        {
            if (UpdateMode == PanelUpdateMode.Auto) Tick(Time.deltaTime);
        }
    }
}
