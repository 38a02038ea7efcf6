// Stand-in for UnityEngine.Renderer: the base of renderers: materials, bounds and flags kept, drawing nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material material
        {
            get { if (sharedMaterial != null && !sharedMaterial.m_Instance) { sharedMaterial = new Material(sharedMaterial) { m_Instance = true }; } return sharedMaterial; }
            set => sharedMaterial = value;
        }
        /// <summary>
        /// Returns a copy of the shared array without instancing; Unity's materials getter gives
        /// the renderer its own copy of each material.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }

        public virtual Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds lb = m.bounds;
                Matrix4x4 w = transform.localToWorldMatrix;
                var b = new Bounds(w.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(w.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
                return b;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_Block = properties; }
    /// <summary>
    /// The materialIndex argument is ignored, so the block replaces the one set for the whole
    /// renderer; Unity keeps a block per material index.
    /// </summary>
    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { m_Block = properties; }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.CopyFrom(m_Block); }
    }
}
