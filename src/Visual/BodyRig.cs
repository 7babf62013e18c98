/*
 * Wraps a skinned body under a root transform so other code can attach things to its bones. The
 * constructor finds the body renderer and its rest data, then indexes the renderer's bones by
 * name. Frame makes one child transform per bone and name pair, placed at that bone's rest pose,
 * and caches it. SetLocal turns the rest matrix into the position, rotation and scale a Transform
 * can hold.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PigRiding.Visual
{
    // The barded body stands on the pig's own skeleton. Every bone is located by name
    // in the body renderer's skeleton.
    public sealed class BodyRig
    {
        public readonly Transform Root;
        public readonly SkinnedMeshRenderer Body;
        internal readonly RestBody Rest;
        private readonly Dictionary<string, Transform> _bones = new Dictionary<string, Transform>();
        private readonly Dictionary<string, Transform> _frames = new Dictionary<string, Transform>();

        public BodyRig(Transform root)
        {
            Root = root;
            Body = RestBody.BodyRenderer(root);
            // With no renderer, Rest stays null and the bone map stays empty, so Valid is false
            // and every Frame is parented straight to Root.
            if (Body == null) return;
            Rest = RestBody.For(Body, root);
            // Null bone slots are skipped, and on a duplicate name the first bone wins.
            foreach (Transform t in Body.bones)
                if (t != null && !_bones.ContainsKey(t.name)) _bones[t.name] = t;
        }

        public bool Valid => Body != null && Rest != null;
        public Transform Bone(string name) => _bones.TryGetValue(name, out Transform t) ? t : null;

        public Transform Frame(string bone, string name)
        {
            string key = bone + "/" + name;
            // The null test also catches a destroyed frame, which Unity compares equal to null;
            // such a frame is rebuilt and replaces its cache entry.
            if (_frames.TryGetValue(key, out Transform cached) && cached != null) return cached;
            Transform b = Bone(bone);
            int idx = Rest != null ? Rest.BoneIndex(bone) : -1;
            var go = new GameObject(name);
            Transform f = go.transform;
            // A missing bone, or one without a rest index, gets a frame at Root's origin instead
            // of failing.
            if (b == null || idx < 0)
            {
                f.SetParent(Root, false);
            }
            else
            {
                // Placed at the bone's rest pose.
                f.SetParent(b, false);
                Matrix4x4 rest = Rest.BindPoses[idx] * Rest.RootToMesh;
                SetLocal(f, rest);
            }
            _frames[key] = f;
            return f;
        }

        internal static void SetLocal(Transform t, Matrix4x4 m)
        {
            // TR*S only, with a mirror carried in the sign of the x scale.
            Vector3 x = m.GetColumn(0), y = m.GetColumn(1), z = m.GetColumn(2);
            float sx = x.magnitude, sy = y.magnitude, sz = z.magnitude;
            // A negative triple product means a mirrored basis. For a scale of (-1,1,1),
            // cross(x,y) is (0,0,-1), the dot with z is -1, and sx becomes -1.
            if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f) { sx = -sx; x = -x; }
            t.localPosition = m.GetColumn(3);
            // LookRotation uses only the z and y axes, so the rotation is built from those two and
            // any shear is dropped.
            t.localRotation = Quaternion.LookRotation(z / sz, y / sy);
            t.localScale = new Vector3(sx, sy, sz);
        }
    }
}
