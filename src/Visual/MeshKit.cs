using UnityEngine;
using UnityEngine.Rendering;

namespace PigRiding.Visual
{
    // Primitive solids written into a MeshBuilder in its current frame, and the
    // small scene chores around the finished meshes.
    internal static class MeshKit
    {
        private static readonly Vector3[] Axes = { Vector3.right, Vector3.up, Vector3.forward };

        /// <summary>
        /// An ellipsoid of the given semi-axes, turned by rot: rings + 1 latitude rows from the
        /// bottom pole to the top, seg + 1 vertices each (the last repeats the first with u = 1).
        /// </summary>
        public static void Ellipsoid(MeshBuilder mb, Vector3 center, Vector3 radii, Quaternion rot, int seg, int rings)
        {
            int first = mb.Vertices.Count;
            for (int i = 0; i <= rings; i++)
            {
                float lat = Mathf.Lerp(-0.5f * Mathf.PI, 0.5f * Mathf.PI, i / (float)rings);
                for (int j = 0; j <= seg; j++)
                {
                    float lon = j * 2f * Mathf.PI / seg;
                    var d = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
                    // The surface normal of a scaled sphere divides by the semi-axes.
                    var n = new Vector3(d.x / radii.x, d.y / radii.y, d.z / radii.z);
                    mb.Add(center + rot * Vector3.Scale(radii, d), rot * n, new Vector2(j / (float)seg, i / (float)rings));
                }
            }
            Weave(mb, first, rings, seg, true);
        }

        public static void Sphere(MeshBuilder mb, Vector3 center, float radius, int seg, int rings)
        {
            Ellipsoid(mb, center, Vector3.one * radius, Quaternion.identity, seg, rings);
        }

        /// <summary>
        /// A box of full size 'size' turned by rot: 24 vertices, four per face with the face's
        /// normal, and UVs from the face's edge lengths times uvPerMeter.
        /// </summary>
        public static void Box(MeshBuilder mb, Vector3 center, Vector3 size, Quaternion rot, float uvPerMeter)
        {
            for (int k = 0; k < 3; k++)
            {
                foreach (int sign in new[] { 1, -1 })
                {
                    // Cross(u, v) = n, so the corners below run clockwise seen from outside.
                    var n = Axes[k] * sign;
                    var u = sign > 0 ? Axes[(k + 1) % 3] : Axes[(k + 2) % 3];
                    var v = sign > 0 ? Axes[(k + 2) % 3] : Axes[(k + 1) % 3];
                    int a = Corner(mb, center, size, rot, n, u, v, 0, 0, uvPerMeter);
                    int b = Corner(mb, center, size, rot, n, u, v, 1, 0, uvPerMeter);
                    int c = Corner(mb, center, size, rot, n, u, v, 1, 1, uvPerMeter);
                    int d = Corner(mb, center, size, rot, n, u, v, 0, 1, uvPerMeter);
                    mb.Quad(a, b, c, d);
                }
            }
        }

        private static int Corner(MeshBuilder mb, Vector3 center, Vector3 size, Quaternion rot,
            Vector3 n, Vector3 u, Vector3 v, int s, int t, float uvPerMeter)
        {
            var local = n + u * (2 * s - 1) + v * (2 * t - 1);
            var uv = new Vector2(s * Vector3.Dot(size, u), t * Vector3.Dot(size, v)) * uvPerMeter;
            return mb.Add(center + rot * Vector3.Scale(size * 0.5f, local), rot * n, uv);
        }

        /// <summary>
        /// A ring lying in the local xz plane (its axis is local y), turned by rot: seg steps
        /// around the ring, sides steps around the tube. uTiles and vTiles repeat the texture
        /// along the ring and around the tube.
        /// </summary>
        public static void Torus(MeshBuilder mb, Vector3 center, Quaternion rot, float radius, float thickness,
            int seg, int sides, float uTiles, float vTiles)
        {
            int first = mb.Vertices.Count;
            for (int i = 0; i <= sides; i++)
            {
                float tube = i * 2f * Mathf.PI / sides;
                for (int j = 0; j <= seg; j++)
                {
                    float ring = j * 2f * Mathf.PI / seg;
                    var r = new Vector3(Mathf.Cos(ring), 0f, Mathf.Sin(ring));
                    var n = r * Mathf.Cos(tube) + Vector3.up * Mathf.Sin(tube);
                    mb.Add(center + rot * (r * radius + n * thickness), rot * n,
                        new Vector2(j * uTiles / seg, i * vTiles / sides));
                }
            }
            Weave(mb, first, sides, seg, false);
        }

        // Quads over a (rows + 1) x (cols + 1) vertex grid starting at 'first'; going up a row
        // then along a column must turn outward. At poles the collapsed triangles are left out.
        private static void Weave(MeshBuilder mb, int first, int rows, int cols, bool poles)
        {
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    int a = first + i * (cols + 1) + j, b = a + cols + 1, c = b + 1, d = a + 1;
                    if (!poles || i < rows - 1) mb.Tri(a, b, c);
                    if (!poles || i > 0) mb.Tri(a, c, d);
                }
        }

        /// <summary>
        /// A child named 'name' under parent showing mesh with mat; shadows turns casting and
        /// receiving on or off. Returns its renderer.
        /// </summary>
        public static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material mat, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            return r;
        }

        /// <summary>
        /// Moves go's children so the bounds of all its meshes, taken in go's own space, are
        /// centred on go's origin.
        /// </summary>
        public static void CenterOnBounds(GameObject go)
        {
            var root = go.transform;
            var any = false;
            var total = new Bounds(Vector3.zero, Vector3.zero);
            foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                var local = f.sharedMesh.bounds;
                var m = root.worldToLocalMatrix * f.transform.localToWorldMatrix;
                // Bits 0, 1 and 2 of i pick the sign on x, y and z of each of the eight corners.
                for (int i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = m.MultiplyPoint3x4(corner);
                    if (!any) { total = new Bounds(p, Vector3.zero); any = true; }
                    else total.Encapsulate(p);
                }
            }
            if (!any) return;
            foreach (Transform c in root) c.localPosition -= total.center;
        }
    }
}
