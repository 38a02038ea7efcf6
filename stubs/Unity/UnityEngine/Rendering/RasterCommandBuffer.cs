// Stand-in for UnityEngine.Rendering.RasterCommandBuffer: raster draw commands (recorded by no one).
namespace UnityEngine.Rendering
{
    public class RasterCommandBuffer
    {
        /// <summary>
        /// Each method records nothing here; Unity queues the command for the pass.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }
        public void DrawRendererList(RenderGraphModule.RendererListHandle rendererList) { }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { }
    }
}
