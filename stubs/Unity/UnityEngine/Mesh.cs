// Stand-in for UnityEngine.Mesh: mesh data kept as arrays (vertices, normals, tangents, colors, uv channels,
// sub-mesh triangles, bones), with bounds; the vertex/index buffer API reads positions and indices from the
// data it is given. Colliders and CPU skinning use it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Color[] m_Colors = new Color[0];
        readonly Vector4[][] m_UVs = new Vector4[8][];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        internal int m_Version;
        VertexAttributeDescriptor[] m_Layout;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// This is fixed at true here, and UploadMeshData below ignores markNoLongerReadable. In
        /// Unity, UploadMeshData(true) drops the CPU copy and isReadable turns false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public int vertexBufferCount => 1;
        public int vertexAttributeCount => m_Layout?.Length ?? 1 + (m_Normals.Length > 0 ? 1 : 0) + (m_Colors.Length > 0 ? 1 : 0);
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]); if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value); }
        }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])value.Clone(); m_Version++; } }
        /// <summary>
        /// These setters accept arrays of any length. Unity logs an error and keeps the old data
        /// when normals, tangents or colors do not match the vertex count.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])value.Clone(); }
        public Color32[] colors32
        {
            get { var c = new Color32[m_Colors.Length]; for (int i = 0; i < c.Length; i++) c[i] = m_Colors[i]; return c; }
            set { m_Colors = new Color[value.Length]; for (int i = 0; i < value.Length; i++) m_Colors[i] = value[i]; }
        }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => UV2(1); set => SetUVs(1, value); }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in m_SubMeshes) all.AddRange(s); return all.ToArray(); }
            // Assigning triangles here leaves bounds unchanged, while Unity recalculates bounds on
            // this assignment.
            set { m_SubMeshes = new List<int[]> { (int[])value.Clone() }; m_Version++; }
        }

        Vector2[] UV2(int channel)
        {
            Vector4[] src = m_UVs[channel] ?? new Vector4[0];
            var r = new Vector2[src.Length];
            for (int i = 0; i < src.Length; i++) r[i] = src[i];
            return r;
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, so a layout set by SetVertexBufferParams stays either way.
        /// Unity, given false, resets the vertex attributes to the default layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Colors = new Color[0];
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = null;
            m_SubMeshes = new List<int[]> { new int[0] };
            m_Version++;
        }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void SetVertices(List<Vector3> inVertices) { m_Vertices = inVertices.ToArray(); m_Version++; }
        public void SetVertices(Vector3[] inVertices) { m_Vertices = (Vector3[])inVertices.Clone(); m_Version++; }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => m_Normals = (Vector3[])inNormals.Clone();
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => m_Tangents = (Vector4[])inTangents.Clone();
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => m_Colors = (Color[])inColors.Clone();
        public void SetColors(List<Color32> inColors) { m_Colors = new Color[inColors.Count]; for (int i = 0; i < inColors.Count; i++) m_Colors[i] = inColors[i]; }
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetUVs(int channel, List<Vector2> uvs) { var a = new Vector4[uvs.Count]; for (int i = 0; i < a.Length; i++) a[i] = uvs[i]; m_UVs[channel] = a; }
        public void SetUVs(int channel, Vector2[] uvs) { var a = new Vector4[uvs.Length]; for (int i = 0; i < a.Length; i++) a[i] = uvs[i]; m_UVs[channel] = a; }
        public void SetUVs(int channel, List<Vector3> uvs) { var a = new Vector4[uvs.Count]; for (int i = 0; i < a.Length; i++) a[i] = uvs[i]; m_UVs[channel] = a; }
        public void SetUVs(int channel, Vector3[] uvs) { var a = new Vector4[uvs.Length]; for (int i = 0; i < a.Length; i++) a[i] = uvs[i]; m_UVs[channel] = a; }
        public void SetUVs(int channel, List<Vector4> uvs) => m_UVs[channel] = uvs.ToArray();
        public void SetUVs(int channel, Vector4[] uvs) => m_UVs[channel] = (Vector4[])uvs.Clone();

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // A sub-mesh index past the end grows subMeshCount here. Unity instead reports an
            // out-of-bounds error and sets nothing, so there subMeshCount must be raised first.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            m_Version++;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public NativeArray<byte> GetBonesPerVertex()
        {
            var counts = new byte[boneWeights.Length];
            for (int i = 0; i < counts.Length; i++)
            {
                BoneWeight w = boneWeights[i];
                counts[i] = (byte)((w.weight0 > 0 ? 1 : 0) + (w.weight1 > 0 ? 1 : 0) + (w.weight2 > 0 ? 1 : 0) + (w.weight3 > 0 ? 1 : 0));
            }
            return new NativeArray<byte>(counts);
        }
        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            var all = new List<BoneWeight1>();
            foreach (BoneWeight w in boneWeights)
            {
                if (w.weight0 > 0) all.Add(new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 });
                if (w.weight1 > 0) all.Add(new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 });
                if (w.weight2 > 0) all.Add(new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 });
                if (w.weight3 > 0) all.Add(new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 });
            }
            return new NativeArray<BoneWeight1>(all.ToArray());
        }

        // The vertex/index buffer API: the positions (a Float32 x3 Position attribute) and the indices are read.
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            m_Layout = attributes;
            m_Vertices = new Vector3[vertexCount];
            m_Version++;
        }
        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
            SetVertexBufferData(data.m_Array, dataStart, meshBufferStart, count, stream, flags);
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            // Only stream 0 and only the Position attribute, read as three floats, are kept, and
            // other attributes and streams are dropped. Unity stores the whole vertex buffer.
            if (m_Layout == null || stream != 0) return;
            int offset = 0, stride = Marshal.SizeOf<T>();
            bool found = false;
            foreach (VertexAttributeDescriptor d in m_Layout)
            {
                if (d.stream != stream) continue;
                if (d.attribute == VertexAttribute.Position) { found = true; break; }
                offset += d.dimension * (d.format == VertexAttributeFormat.Float32 ? 4 : d.format == VertexAttributeFormat.UNorm8 ? 1 : 2);
            }
            if (!found) return;
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            for (int i = 0; i < count && meshBufferStart + i < m_Vertices.Length; i++)
            {
                int o = i * stride + offset;
                m_Vertices[meshBufferStart + i] = new Vector3(BitConverter.ToSingle(bytes.Slice(o, 4)), BitConverter.ToSingle(bytes.Slice(o + 4, 4)), BitConverter.ToSingle(bytes.Slice(o + 8, 4)));
            }
            m_Version++;
        }
        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            m_SubMeshes[0] = new int[indexCount];
        }
        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
            SetIndexBufferData(data.m_Array, dataStart, meshBufferStart, count, flags);
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            int[] idx = m_SubMeshes[0];
            for (int i = 0; i < count && meshBufferStart + i < idx.Length; i++) idx[meshBufferStart + i] = Convert.ToInt32(data[dataStart + i]);
            indexBuffer = idx;
            m_Version++;
        }
        int[] indexBuffer;
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index >= subMeshCount) subMeshCount = index + 1;
            int[] src = indexBuffer ?? m_SubMeshes[0];
            var tris = new int[Math.Max(0, Math.Min(desc.indexCount, src.Length - desc.indexStart))];
            for (int i = 0; i < tris.Length; i++) tris[i] = src[desc.indexStart + i] + desc.baseVertex;
            m_SubMeshes[index] = tris;
            // Unity computes sub-mesh bounds from the vertices unless DontRecalculateBounds is
            // passed. Here, without that flag, desc.bounds is copied into the whole mesh's bounds,
            // and with the flag nothing changes.
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) bounds = desc.bounds;
            m_Version++;
        }

        // The shapes GameObject.CreatePrimitive makes: unit-sized, centred on the origin.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                float s = type == PrimitiveType.Plane ? 5f : 0.5f;
                m.vertices = type == PrimitiveType.Plane
                    ? new[] { new Vector3(-s, 0, -s), new Vector3(s, 0, -s), new Vector3(-s, 0, s), new Vector3(s, 0, s) }
                    : new[] { new Vector3(-s, -s, 0), new Vector3(s, -s, 0), new Vector3(-s, s, 0), new Vector3(s, s, 0) };
                m.triangles = type == PrimitiveType.Plane ? new[] { 0, 2, 1, 2, 3, 1 } : new[] { 0, 3, 1, 3, 0, 2 };
                m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            }
            else
            {
                // Cube, Sphere, Capsule and Cylinder all start from the same box with four
                // vertices per face. Unity's sphere, capsule and cylinder are round meshes, and
                // only their extents agree with these boxes.
                var v = new List<Vector3>();
                var t = new List<int>();
                Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (Vector3 n in axes)
                {
                    Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                    Vector3 w = Vector3.Cross(n, u);
                    int b = v.Count;
                    v.Add((n - u - w) * 0.5f); v.Add((n + u - w) * 0.5f); v.Add((n + u + w) * 0.5f); v.Add((n - u + w) * 0.5f);
                    t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                }
                if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder)
                    for (int i = 0; i < v.Count; i++) v[i] = Vector3.Scale(v[i], new Vector3(1f, 2f, 1f));
                m.vertices = v.ToArray();
                m.triangles = t.ToArray();
            }
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
