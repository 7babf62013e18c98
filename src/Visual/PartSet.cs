/*
 * Builds material-split meshes in code. MeshBuilder collects vertices, normals, UVs and triangles,
 * and transforms each vertex by a base frame times its own local frame stack. PartSet keeps one
 * MeshBuilder per material and passes its current frame to that builder as the base each time the
 * builder is fetched. Callers push frames, fetch the builder for a material and add geometry. Bake
 * then returns plain meshes, or Emit creates child renderers; both empty the set afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PigRiding.Visual
{
    // A growable triangle buffer for one material. Everything the saddle is made of
    // is built as geometry here.
    internal sealed class MeshBuilder
    {
        public readonly List<Vector3> Vertices = new List<Vector3>(256);
        public readonly List<Vector3> Normals = new List<Vector3>(256);
        public readonly List<Vector2> UVs = new List<Vector2>(256);
        public readonly List<int> Triangles = new List<int>(512);
        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _base = Matrix4x4.identity;
        private Matrix4x4 _local = Matrix4x4.identity;
        private Matrix4x4 _m = Matrix4x4.identity;
        private Matrix4x4 _n = Matrix4x4.identity;
        private bool _flip;

        public bool IsEmpty => Triangles.Count == 0;

        public void SetBase(Matrix4x4 m)
        {
            // The PartSet indexer calls this on every access, so an unchanged base skips the
            // inverse and determinant work.
            if (m == _base) return;
            _base = m;
            Recalc();
        }

        /// <summary>
        /// Right-multiplying nests the new frame inside the current one, so later pushes are
        /// expressed in the pushed frame's axes.
        /// </summary>
        public void Push(Matrix4x4 m) { _stack.Push(_local); _local = _local * m; Recalc(); }
        public void Push(Vector3 pos, Quaternion rot) => Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        /// <summary>
        /// Popping an empty stack resets to identity instead of throwing.
        /// </summary>
        public void Pop() { _local = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity; Recalc(); }

        private void Recalc()
        {
            _m = _base * _local;                 // Local frame -> body-rig local.
            // The inverse-transpose keeps normals perpendicular under non-uniform scale. With a
            // scale of (2,1,1), the normal (1,1,0) becomes (0.5,1,0) before normalising.
            _n = _m.inverse.transpose;           // Normal matrix.
            // A negative determinant means the frame mirrors geometry. Tri then swaps the winding
            // so the faces still point outward.
            _flip = _m.determinant < 0f;
        }

        public int Add(Vector3 p, Vector3 n, Vector2 uv)
        {
            Vertices.Add(_m.MultiplyPoint3x4(p));
            Vector3 wn = _n.MultiplyVector(n);
            float len = wn.magnitude;
            // A degenerate normal falls back to up rather than dividing by zero.
            Normals.Add(len > 1e-8f ? wn / len : Vector3.up);
            UVs.Add(uv);
            // The returned index is what Tri and Quad take.
            return Vertices.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            Triangles.Add(a);
            if (_flip) { Triangles.Add(c); Triangles.Add(b); }
            else { Triangles.Add(b); Triangles.Add(c); }
        }

        /// <summary>
        /// The quad is split along the a–c diagonal; the corners must be given in order around the
        /// edge.
        /// </summary>
        public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit indices.
            if (Vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, UVs);
            mesh.SetTriangles(Triangles, 0, true);
            // Tangents are derived from the normals and UVs and are needed for the normal maps set
            // in Mats.
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Only the geometry is cleared; the base, the local frame and the stack are kept.
        /// </summary>
        public void Clear()
        {
            Vertices.Clear(); Normals.Clear(); UVs.Clear(); Triangles.Clear();
        }
    }

    // A set of material-keyed builders that shares one frame stack, so a multi-part
    // shape is composed by pushing and popping frames in meaningful order.
    internal sealed class PartSet
    {
        private readonly List<Material> _mats = new List<Material>();
        private readonly List<MeshBuilder> _builders = new List<MeshBuilder>();
        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _current = Matrix4x4.identity;

        public MeshBuilder this[Material mat]
        {
            get
            {
                MeshBuilder b = null;
                // Builders are matched by material reference, not by name, so two distinct
                // materials with equal names get separate builders.
                for (int i = 0; i < _mats.Count; i++)
                    if (ReferenceEquals(_mats[i], mat)) { b = _builders[i]; break; }
                if (b == null) { b = new MeshBuilder(); _mats.Add(mat); _builders.Add(b); }
                // Each fetch stamps the current frame as the builder's base. Geometry added after
                // a later PartSet.Push needs the builder fetched again, or it stays in the old
                // frame.
                b.SetBase(_current);
                return b;
            }
        }

        public void Push(Matrix4x4 m) { _stack.Push(_current); _current = _current * m; }
        public void Push(Vector3 pos, Quaternion rot) => Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        public void Push(Vector3 pos, Quaternion rot, Vector3 scale) => Push(Matrix4x4.TRS(pos, rot, scale));
        public void Pop() { _current = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity; }

        // The composed pieces as plain meshes, one per material.
        public List<(Mesh, Material)> Bake(string name)
        {
            var parts = new List<(Mesh, Material)>();
            // Builders that received no triangles are dropped, so no empty meshes are returned.
            for (int i = 0; i < _builders.Count; i++)
                if (!_builders[i].IsEmpty)
                    parts.Add((_builders[i].ToMesh(name + "_" + (_mats[i] != null ? _mats[i].name : "Mat")),
                              _mats[i]));
            // This resets the set so it can compose a new shape from identity.
            _mats.Clear(); _builders.Clear(); _stack.Clear(); _current = Matrix4x4.identity;
            return parts;
        }

        // The composed pieces, one MeshFilter+MeshRenderer child per material, shadow
        // casting and receiving both on.
        public void Emit(Transform parent, string name)
        {
            for (int i = 0; i < _builders.Count; i++)
            {
                MeshBuilder b = _builders[i];
                Material m = _mats[i];
                if (b.IsEmpty) continue;
                // The prefix added in Mats is stripped, so a material named PigRiding_Metal3
                // yields a child named name_Metal3.
                string role = m != null ? m.name.Replace("PigRiding_", "") : "Mat";
                var go = new GameObject(name + "_" + role);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh(go.name);
                Renderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                r.receiveShadows = true;
            }
            // The state is reset the same way as in Bake, so the same set can be emitted again
            // from scratch.
            _mats.Clear(); _builders.Clear(); _stack.Clear(); _current = Matrix4x4.identity;
        }
    }
}
