// Stand-in for UnityEngine.ParticleSystemRenderer: draws a particle system (here: nothing; settings kept).
namespace UnityEngine
{
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Mesh mesh { get; set; }
    public float normalDirection { get; set; } = 1f;
        /// <summary>
        /// The list is discarded here; Unity keeps these vertex streams for the particle mesh.
        /// </summary>
        public void SetActiveVertexStreams(System.Collections.Generic.List<ParticleSystemVertexStream> streams) { }
    }
}
