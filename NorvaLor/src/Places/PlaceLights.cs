using UnityEngine;

namespace NorvaLor.Places
{
    // Every lamp as ONE mesh - one flat quad each, all four corners at the lamp,
    // the glow drawn in the shader.
    public static class PlaceLights
    {
        public struct Light
        {
            public Vector3 pos;
            public Color color;
            public bool pulse;    // pulses, the rest burn steady
            public float radius;  // world units
            public float phase;
        }

        /// <summary>
        /// Each lamp adds 4 vertices and 6 indices, so 100 lamps give 400 vertices and 600 indices.
        /// An empty list gives an empty mesh.
        /// </summary>
        public static Mesh Build(System.Collections.Generic.List<Light> lights, string name)
        {
            var verts = new System.Collections.Generic.List<Vector3>(lights.Count * 4);
            var uvs = new System.Collections.Generic.List<Vector2>(lights.Count * 4);
            var extra = new System.Collections.Generic.List<Vector2>(lights.Count * 4);
            var cols = new System.Collections.Generic.List<Color>(lights.Count * 4);
            var tris = new System.Collections.Generic.List<int>(lights.Count * 6);
            var corners = new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) };

            foreach (var l in lights)
            {
                // First vertex of this lamp's quad; its triangle indices are offsets from here.
                int i = verts.Count;
                var col = l.color;
                col.a = l.pulse ? 1f : 0f;  // the shader reads alpha as the pulse switch
                for (int v = 0; v < 4; v++)
                {
                    verts.Add(l.pos);
                    uvs.Add(corners[v]);  // -1..1: the disc the shader fades
                    // x carries the phase.
                    extra.Add(new Vector2(l.phase, l.radius));  // the size the shader grows it to
                    cols.Add(col);
                }
                // Two triangles over the corners in order: 0-1-2 and 0-2-3.
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
            }

            var mesh = new Mesh { name = name };
            // UInt16 can index at most 65535 vertices. 16250 lamps make 65000 vertices and stay
            // 16-bit; one more lamp makes 65004 and switches to 32-bit.
            mesh.indexFormat = verts.Count > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, extra);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            var b = mesh.bounds;
            // Every corner sits at its lamp, so the computed bounds cover only the lamp points. A
            // single lamp gives zero size. Expand grows the size by 60, which is 30 units on each
            // side.
            b.Expand(60f);  // the shader pushes corners out from the lamp
            mesh.bounds = b;
            return mesh;
        }

        /// <summary>
        /// The glow gets no shadows and no light or reflection probes; the mesh and material are
        /// assigned as shared.
        /// </summary>
        public static GameObject Show(Mesh mesh, Material mat, Transform parent, int layer)
        {
            var go = new GameObject(mesh.name);
            go.transform.SetParent(parent, false);
            go.layer = layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go;
        }
    }
}
