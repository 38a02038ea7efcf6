// Stand-in for UnityEngine.SkinnedMeshRenderer: a mesh skinned to bones; BakeMesh skins it on the CPU (bind-posed vertices by bones x bindposes, four weights each).
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public Bounds localBounds { get; set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; }

        public override Bounds bounds
        {
            get
            {
                Transform t = rootBone != null ? rootBone : transform;
                Bounds lb = localBounds.size == Vector3.zero && sharedMesh != null ? sharedMesh.bounds : localBounds;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
                return b;
            }
        }

        // The GPU copy of the skinned vertices: none here, the mesh is skinned on the CPU.
        public GraphicsBuffer GetVertexBuffer() => null;

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Mesh src = sharedMesh;
            if (src == null || mesh == null) return;
            Vector3[] v = src.vertices, n = src.normals;
            BoneWeight[] w = src.boneWeights;
            Matrix4x4[] bind = src.bindposes;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            if (!useScale) toLocal = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, transform.lossyScale) * toLocal;
            var skin = new Matrix4x4[bind.Length];
            for (int i = 0; i < bind.Length; i++)
                skin[i] = i < bones.Length && bones[i] != null ? toLocal * bones[i].localToWorldMatrix * bind[i] : Matrix4x4.identity;
            var outV = new Vector3[v.Length];
            var outN = new Vector3[n.Length];
            for (int i = 0; i < v.Length; i++)
            {
                if (w.Length != v.Length || skin.Length == 0) { outV[i] = v[i]; if (i < n.Length) outN[i] = n[i]; continue; }
                BoneWeight bw = w[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                void Add(int bone, float weight)
                {
                    if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
                    p += skin[bone].MultiplyPoint3x4(v[i]) * weight;
                    if (i < n.Length) q += skin[bone].MultiplyVector(n[i]) * weight;
                }
                Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
                outV[i] = p;
                if (i < n.Length) outN[i] = q.normalized;
            }
            // Only positions, normals, triangles and the first UV set reach the baked mesh, and
            // blend shapes are not applied, whereas Unity's bake also applies blend shape weights.
            mesh.Clear();
            mesh.vertices = outV;
            if (outN.Length > 0) mesh.normals = outN;
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.GetTriangles(s), s, false);
            mesh.uv = src.uv;
            mesh.RecalculateBounds();
        }
    }
}
