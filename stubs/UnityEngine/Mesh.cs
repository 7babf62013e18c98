// Stand-in for Unity's Mesh and BoneWeight (UnityEngine): readable vertex data, submeshes, bounds, normals, tangents.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}

namespace UnityEngine
{
    public partial struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }

    public sealed partial class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_UV = new Vector2[0];
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;

        /// <summary>
        /// Stored only; unlike Unity, UInt16 does not cap the vertex count at 65535 here.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here, while in Unity it is false for meshes imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count > Math.Max(1, value)) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        // Every submesh's triangles, one after the other; setting it leaves a single submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new ArgumentOutOfRangeException(nameof(submesh), "Failed setting triangles. Submesh index is out of bounds.");
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Channels other than 0 are dropped here, unlike Unity, which stores them as the
            // mesh's extra UV sets.
            if (channel == 0) m_UV = uvs.ToArray();
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_Vertices);
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_UV = new Vector2[0];
            m_BoneWeights = new BoneWeight[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            m_Bounds = default(Bounds);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default(Bounds);
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += f;
                    n[b] += f;
                    n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        // Per-vertex tangents from the first UV set, w carrying the bitangent's handedness.
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            if (m_UV.Length == count)
            {
                foreach (int[] tris in m_SubMeshes)
                {
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                        Vector2 d1 = m_UV[b] - m_UV[a], d2 = m_UV[c] - m_UV[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 t = (e1 * d2.y - e2 * d1.y) * r, s = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += t; tan[b] += t; tan[c] += t;
                        bit[a] += s; bit[b] += s; bit[c] += s;
                    }
                }
            }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = Vector3.ProjectOnPlane(tan[i], n).normalized;
                if (t.sqrMagnitude < 0.5f) t = Vector3.ProjectOnPlane(Math.Abs(n.x) < 0.9f ? Vector3.right : Vector3.forward, n).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = result;
        }
    }
}
