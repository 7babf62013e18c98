// Stand-in for Unity's renderers, MeshFilter and LODGroup (UnityEngine): they keep their data; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        private bool m_Instanced;
        private bool m_HasLocalBounds;
        private Bounds m_LocalBounds;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
                m_Instanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = (Material[])(value ?? new Material[0]).Clone();
                m_Instanced = false;
            }
        }

        // As in Unity, reading material(s) gives this renderer its own copies of the shared ones.
        public Material material
        {
            get => materials.Length > 0 ? m_Materials[0] : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                if (!m_Instanced)
                {
                    for (int i = 0; i < m_Materials.Length; i++)
                    {
                        Material m = m_Materials[i];
                        if (m != null) m_Materials[i] = new Material(m) { name = m.name + " (Instance)" };
                    }
                    m_Instanced = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }

        public Bounds localBounds
        {
            get => m_HasLocalBounds ? m_LocalBounds : MeshBounds();
            set
            {
                m_LocalBounds = value;
                m_HasLocalBounds = true;
            }
        }

        // World-space box around the renderer's mesh.
        public Bounds bounds => ToWorld(localBounds, BoundsFrame.localToWorldMatrix);

        internal virtual Bounds MeshBounds() => default(Bounds);
        internal virtual Transform BoundsFrame => transform;

        internal static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var sign = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, sign)));
            }
            return b;
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default(Bounds);
        }
    }

    public partial class ParticleSystemRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Transform[] m_Bones = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = (Transform[])(value ?? new Transform[0]).Clone();
        }

        internal override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : default(Bounds);
        internal override Transform BoundsFrame => rootBone != null ? rootBone : transform;

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        // The mesh in its current pose, in the renderer's space: with useScale the renderer's
        // scale is taken out; without it the scale stays baked into the vertices, as in Unity.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // Only bone matrices pose the mesh here, and only vertices, normals, uv and triangles
            // are carried over. Unity's BakeMesh also applies blend-shape weights and skins
            // tangents.
            mesh.Clear();
            Mesh src = sharedMesh;
            if (src == null) return;
            Transform t = transform;
            Matrix4x4 toLocal = useScale ? t.worldToLocalMatrix : Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            Vector3[] v = src.vertices, n = src.normals;
            BoneWeight[] w = src.boneWeights;
            Matrix4x4[] bind = src.bindposes;
            bool skinned = m_Bones.Length > 0 && w.Length == v.Length;
            var skin = new Matrix4x4[m_Bones.Length];
            for (int i = 0; i < skin.Length; i++)
            {
                Matrix4x4 bone = m_Bones[i] != null ? m_Bones[i].localToWorldMatrix : t.localToWorldMatrix;
                skin[i] = toLocal * bone * (i < bind.Length ? bind[i] : Matrix4x4.identity);
            }
            Matrix4x4 rigid = toLocal * t.localToWorldMatrix;
            var outV = new Vector3[v.Length];
            var outN = new Vector3[n.Length];
            for (int i = 0; i < v.Length; i++)
            {
                bool hasN = i < n.Length;
                if (!skinned)
                {
                    outV[i] = rigid.MultiplyPoint3x4(v[i]);
                    if (hasN) outN[i] = rigid.MultiplyVector(n[i]).normalized;
                    continue;
                }
                BoneWeight bw = w[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                Add(ref p, ref q, skin, bw.boneIndex0, bw.weight0, v[i], hasN ? n[i] : Vector3.zero);
                Add(ref p, ref q, skin, bw.boneIndex1, bw.weight1, v[i], hasN ? n[i] : Vector3.zero);
                Add(ref p, ref q, skin, bw.boneIndex2, bw.weight2, v[i], hasN ? n[i] : Vector3.zero);
                Add(ref p, ref q, skin, bw.boneIndex3, bw.weight3, v[i], hasN ? n[i] : Vector3.zero);
                outV[i] = p;
                if (hasN) outN[i] = q.normalized;
            }
            mesh.vertices = outV;
            mesh.normals = outN;
            mesh.uv = src.uv;
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.GetTriangles(s), s, false);
            mesh.RecalculateBounds();
        }

        private static void Add(ref Vector3 p, ref Vector3 q, Matrix4x4[] skin, int index, float weight, Vector3 v, Vector3 n)
        {
            if (weight <= 0f || index < 0 || index >= skin.Length) return;
            p += skin[index].MultiplyPoint3x4(v) * weight;
            q += skin[index].MultiplyVector(n) * weight;
        }
    }

    public partial class MeshFilter : Component
    {
        private bool m_Instanced;

        public Mesh sharedMesh { get; set; }

        // As in Unity, reading mesh gives the filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (!m_Instanced && sharedMesh != null)
                {
                    Mesh copy = (Mesh)sharedMesh.CloneAsset();
                    copy.name = sharedMesh.name + " Instance";
                    sharedMesh = copy;
                    m_Instanced = true;
                }
                return sharedMesh;
            }
            set
            {
                sharedMesh = value;
                m_Instanced = true;
            }
        }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup : Component
    {
        private LOD[] m_LODs = new LOD[0];

        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }

        public LOD[] GetLODs() => Copy(m_LODs);
        /// <summary>
        /// The stub stores the levels as given. Unity rejects levels whose
        /// screenRelativeTransitionHeight does not fall from one level to the next.
        /// </summary>
        public void SetLODs(LOD[] lods) => m_LODs = Copy(lods);

        private static LOD[] Copy(LOD[] lods)
        {
            var r = new LOD[lods.Length];
            for (int i = 0; i < lods.Length; i++)
            {
                r[i] = lods[i];
                r[i].renderers = lods[i].renderers == null ? new Renderer[0] : (Renderer[])lods[i].renderers.Clone();
            }
            return r;
        }

        // Reference point and size from the world bounds of every renderer in the levels.
        public void RecalculateBounds()
        {
            var all = new List<Renderer>();
            foreach (LOD lod in m_LODs)
            {
                foreach (Renderer r in lod.renderers)
                {
                    if (r != null) all.Add(r);
                }
            }
            if (all.Count == 0) return;
            Bounds b = all[0].bounds;
            foreach (Renderer r in all) b.Encapsulate(r.bounds);
            localReferencePoint = transform.InverseTransformPoint(b.center);
            Vector3 s = b.size;
            size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }
    }
}
