using System.Collections.Generic;
using UnityEngine;

namespace PigRiding.Visual
{
    /// <summary>
    /// The shared place names of the boar's body, and where a rider sits and where the tack
    /// hangs on it, used by the base visual and the tack alike. All of it is in the boar's own
    /// space, with the nose at +z and up at +y.
    /// </summary>
    internal static class BoarShape
    {
        // ---------------------------------------------------------------- body landmarks
        public const string RideAnimation = "attach_asksvin";
        /// <summary>
        /// Bone names must match the rig's exactly.
        /// </summary>
        public const string SeatBone = "Spine1";
        public const string BagBone = "Spine";
        public const string NeckBone = "Neck";
        public const string HeadBone = "Head";

        /// <summary>The rest position of the rider's hips.</summary>
        public static readonly Vector3 SeatRest = new Vector3(0f, 0.975f, -0.04f);

        /// <summary>
        /// Where the rider's hips may be, on or over the back, back to front.
        /// </summary>
        public const float SeatBack = -0.24f;
        public const float SeatFront = 0.16f;
        /// <summary>
        /// Spans x -0.26 to 0.26, y 0.88 to 1.12 and z -0.28 to 0.20, which holds SeatBack to
        /// SeatFront.
        /// </summary>
        public static readonly Bounds SeatBox = new Bounds(new Vector3(0f, 1f, -0.04f), new Vector3(0.52f, 0.24f, 0.48f));

        /// <summary>Where the rider's body may not go: the neck.</summary>
        public static readonly Bounds NeckBox = new Bounds(new Vector3(0f, 0.80f, 0.50f), new Vector3(0.46f, 0.46f, 0.30f));

        // ---------------------------------------------------------------- the saddle bags
        /// <summary>
        /// On the middle of the spine, hanging on either flank.
        /// </summary>
        public const float BagZ = -0.33f;
        public const float Belly = 0.31f;
        public const float Axis = 0.3f;
        public const float HalfWidth = 0.22f;
        /// <summary>
        /// side is -1 or +1; example: side -1 gives a box centred at x -0.31, y 0.74, z -0.33.
        /// </summary>
        public static Bounds BagBox(int side) => new Bounds(new Vector3(side * Belly, 0.74f, BagZ), new Vector3(0.18f, 0.34f, 0.34f));

        // ---------------------------------------------------------------- coat, girth and stirrups
        public const float CoatBack = -0.52f;
        public const float CoatFront = 0.47f;
        public const float CoatLow = 0.5f;
        public const float NeckEnd = 0.62f;
        public const float GirthZ = 0.08f;
        public const float StirrupZ = -0.04f;
        public const float StirrupBottom = 0.4f;

        // ---------------------------------------------------------------- armour
        public const float BrowFrom = 0.73f;
        public const float BrowTo = 0.86f;
        public const float PlatesFront = 0.4f;
        public const float PlatesBack = -0.52f;
        public const float PlateStep = 0.095f;
        public static readonly float[] NeckPlates = { 0.5f, 0.575f };

        // ---------------------------------------------------------------- the rider's height
        public const float SeatOnBack = 0.071f;
        public const float SeatOnBarding = 0.083f;
        public const float RiderLift = 0.055f;

        // ---------------------------------------------------------------- the pack
        /// <summary>
        /// The region over the seat the pack itself must stay clear of.
        /// </summary>
        public static readonly Bounds PackBox = new Bounds(new Vector3(0f, 0.99f, -0.30f), new Vector3(0.40f, 0.18f, 0.40f));
    }

    /// <summary>
    /// The boar's body mesh at rest, read once per mesh, in the boar's root space, together with
    /// the height of its back along its length. Tack is fitted to this.
    /// </summary>
    internal sealed class RestBody
    {
        public readonly Vector3[] Verts;
        public readonly Vector3[] Normals;
        public readonly int[] Tris;
        public readonly BoneWeight[] Weights;
        public readonly Matrix4x4[] BindPoses;
        public readonly string[] BoneNames;
        public readonly Mesh Mesh;
        // Mesh space <-> body root space.
        public readonly Matrix4x4 MeshToRoot, RootToMesh;
        public readonly Vector3[] MeshVerts, MeshNormals;

        private readonly float[] _top;
        private const float TopStep = 0.025f; // metres between the heights the back is sampled at
        private const float TopMin = -1.7f;
        private const float TopMax = 1.5f;
        private const float EdgeSlack = 0.0001f; // how far outside a triangle a ray may still hit it

        // One body per mesh.
        private static readonly Dictionary<Mesh, RestBody> Cache = new Dictionary<Mesh, RestBody>();

        private RestBody(SkinnedMeshRenderer smr, Transform root)
        {
            Mesh = smr.sharedMesh;
            // Everything below comes from this mesh, read once.
            MeshToRoot = root.worldToLocalMatrix * smr.transform.localToWorldMatrix;
            RootToMesh = MeshToRoot.inverse;
            MeshVerts = Mesh.vertices;
            MeshNormals = Mesh.normals;
            Tris = Mesh.triangles;
            Weights = Mesh.boneWeights;
            BindPoses = Mesh.bindposes;
            BoneNames = new string[smr.bones.Length];
            for (int i = 0; i < BoneNames.Length; i++)
                BoneNames[i] = smr.bones[i] != null ? smr.bones[i].name : "";

            // In the root's space, because that is the space every tack is measured in.
            Verts = new Vector3[MeshVerts.Length];
            Normals = new Vector3[MeshVerts.Length];
            for (int i = 0; i < Verts.Length; i++)
            {
                Verts[i] = MeshToRoot.MultiplyPoint3x4(MeshVerts[i]);
                // A vertex without a normal points up.
                Normals[i] = MeshToRoot.MultiplyVector(MeshNormals.Length > i ? MeshNormals[i] : Vector3.up).normalized;
            }

            // The height of the back, sampled along its length by a ray falling from above;
            // NaN where the ray misses the body.
            _top = new float[129];
            for (int i = 0; i < _top.Length; i++)
            {
                float z = TopMin + i * TopStep;
                // Falling from y = 4 over 6 units, the ray covers y = 4 down to -2 and keeps the
                // highest surface.
                _top[i] = Cast(new Vector3(0f, 4f, z), Vector3.down, out var hit,
                    out _, maxDist: 6f) ? hit.y : float.NaN;
            }
        }

        public static RestBody For(SkinnedMeshRenderer smr, Transform root)
        {
            // An unreadable mesh is not cached, so it is checked again next time.
            if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.isReadable) return null;
            if (Cache.TryGetValue(smr.sharedMesh, out var rb)) return rb;
            try { rb = new RestBody(smr, root); }
            catch (System.Exception e)
            {
                PigRidingPlugin.Log.LogWarning("Could not read the body mesh: " + e.Message);
                rb = null;
            }
            // A failure is cached as null, so a broken mesh is read only once.
            Cache[smr.sharedMesh] = rb;
            return rb;
        }

        // The body's renderer: the largest skinned mesh that is not one of ours.
        public static SkinnedMeshRenderer BodyRenderer(Transform root)
        {
            SkinnedMeshRenderer best = null;
            foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Skips our own tack, all named with that prefix.
                if (r.sharedMesh == null || r.name.StartsWith("PigRiding", System.StringComparison.Ordinal)) continue;
                // On equal vertex counts the first found is kept.
                if (best == null || r.sharedMesh.vertexCount > best.sharedMesh.vertexCount) best = r;
            }
            return best;
        }

        public int BoneIndex(string name) => System.Array.IndexOf(BoneNames, name);

        /// <summary>Where a bone is, at the rest pose, in the boar's root space.</summary>
        public Matrix4x4 BoneInRoot(int i) => MeshToRoot * BindPoses[i].inverse;

        public Vector3 BonePosition(string name)
        {
            int i = BoneIndex(name);
            // An unknown bone gives the root's origin, which cannot be told from a bone really
            // there.
            return i >= 0 ? BoneInRoot(i).MultiplyPoint3x4(Vector3.zero) : Vector3.zero;
        }

        /// <summary>
        /// The top of the body at this z, in the root's space, interpolated between the two
        /// nearest samples.</summary>
        public float TopAt(float z)
        {
            // Example: z = 0 gives f = 68, between samples 68 and 69; a z beyond either end takes
            // that end's sample.
            float f = (z - TopMin) / TopStep;
            int k0 = Mathf.Clamp(Mathf.FloorToInt(f), 0, _top.Length - 1);
            int k1 = Mathf.Clamp(k0 + 1, 0, _top.Length - 1);
            // A sample the ray missed is replaced by the nearest one that hit.
            float a = Near(k0), b = Near(k1);
            return Mathf.Lerp(a, b, Mathf.Clamp01(f - k0));
        }

        private float Near(int k)
        {
            for (int i = 0; i < _top.Length; i++)
            {
                // Searches outward, lower index first at equal distance; if every sample missed,
                // the height is 1.
                if (k - i >= 0 && !float.IsNaN(_top[k - i])) return _top[k - i];
                if (k + i < _top.Length && !float.IsNaN(_top[k + i])) return _top[k + i];
            }
            return 1f;
        }

        /// <summary>The bone a vertex follows most, or -1.</summary>
        public int DominantBone(int v)
        {
            // No weights, or an index past them, gives -1; on equal weights the earlier slot wins.
            if (Weights == null || v >= Weights.Length) return -1;
            var w = Weights[v];
            int bone = w.boneIndex0; float best = w.weight0;
            if (w.weight1 > best) { bone = w.boneIndex1; best = w.weight1; }
            if (w.weight2 > best) { bone = w.boneIndex2; best = w.weight2; }
            if (w.weight3 > best) bone = w.boneIndex3;
            return bone;
        }

        public string DominantBoneName(int v)
        {
            int i = DominantBone(v);
            return i >= 0 && i < BoneNames.Length ? BoneNames[i] : "";
        }

        /// <summary>The first place a ray meets the body, within maxDist -- Möller-Trumbore over
        /// every triangle, with no collider or physics layer needed.</summary>
        public bool Cast(Vector3 from, Vector3 dir, out Vector3 hit, out Vector3 normal,
            float maxDist = 2f)
        {
            normal = hit = Vector3.zero;
            float best = maxDist;
            bool any = false;
            // Cost grows with the triangle count; the constructor alone casts 129 times.
            for (int i = 0; i + 2 < Tris.Length; i += 3)
            {
                var a = Verts[Tris[i]];
                var e1 = Verts[Tris[i + 1]] - a;
                var e2 = Verts[Tris[i + 2]] - a;
                var p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                // A ray parallel to the triangle cannot hit it.
                if (Mathf.Abs(det) < 1e-9f) continue;
                float inv = 1f / det;
                var d = from - a;
                float u = Vector3.Dot(d, p) * inv;
                // The slack lets a ray running along a shared edge, as the back samples at x = 0
                // may, still hit one of the two triangles.
                if (u < -EdgeSlack || u > 1f + EdgeSlack) continue;
                var q = Vector3.Cross(d, e1);
                float v = Vector3.Dot(dir, q) * inv;
                if (v < -EdgeSlack || u + v > 1f + EdgeSlack) continue;
                float t = Vector3.Dot(e2, q) * inv;
                // best and maxDist are in multiples of dir's length; a hit behind the start or
                // beyond a nearer one is skipped.
                if (t <= 0f || t >= best) continue;
                best = t;
                any = true;
                var n = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(n, dir) > 0f) n = -n; // facing back at the ray
                normal = n;
            }
            if (any) hit = from + dir * best;
            return any;
        }
    }
}
