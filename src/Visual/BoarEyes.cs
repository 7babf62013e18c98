using UnityEngine;

namespace PigRiding.Visual
{
    /// <summary>
    /// The boar's eyes: an amber iris, a dark pupil and a small highlight, placed where the
    /// vertices that follow each eye bone are and sized by them. They hang under each eye bone's
    /// frame, so they move with the head.
    /// </summary>
    internal static class BoarEyes
    {
        /// <summary>
        /// Must match the rig's bone names exactly; a missing one just skips that eye.
        /// </summary>
        private static readonly string[] Bones = { "Eye L", "Eye R" };
        private static Material _iris, _pupil, _glint;

        /// <summary>
        /// The eyes as one object of static children under the bone frames, joined into the
        /// level of detail. Null if the body is unreadable.
        /// </summary>
        public static GameObject Build(BodyRig rig)
        {
            if (rig == null || !rig.Valid) return null;
            var body = rig.Rest;
            var go = new GameObject("PigRiding_Eyes");
            // Keeps the object's local placement at the root's origin.
            go.transform.SetParent(rig.Root, false);
            var parts = go.AddComponent<LookParts>();

            foreach (var bone in Bones)
            {
                // The vertices weighted mostly to this eyeball, and their average normal.
                var centre = Vector3.zero;
                var normal = Vector3.zero;
                int used = 0;
                for (int i = 0; i < body.Verts.Length; i++)
                {
                    if (body.DominantBoneName(i) != bone) continue;
                    centre += body.Verts[i];
                    normal += body.Normals[i];
                    used++;
                }
                // The other eye is still built.
                if (used == 0) continue; // the bone is named differently on a modified boar

                centre /= used;
                // No reliable normal ⇒ face straight out to the side.
                var outward = normal.sqrMagnitude > 1e-6f
                    ? normal.normalized
                    : new Vector3(Mathf.Sign(centre.x), 0f, 0.3f).normalized;

                // The eye is sized by how far those vertices reach across the normal.
                float reach = 0f;
                for (int i = 0; i < body.Verts.Length; i++)
                {
                    if (body.DominantBoneName(i) != bone) continue;
                    // The distance across the eye's face, ignoring depth along the normal.
                    reach = Mathf.Max(reach, Vector3.ProjectOnPlane(body.Verts[i] - centre, outward).magnitude);
                }
                // Example: a reach of 0.02 becomes 0.0216; 0.005 rises to 0.012 and 0.1 falls to
                // 0.05.
                reach = Mathf.Clamp(reach * 1.08f, 0.012f, 0.050f);

                var rot = Quaternion.LookRotation(outward, Vector3.up);
                var iris = new MeshBuilder();
                // Pushed 0.003 out along the normal so it sits in front of the body surface; its
                // depth is 0.55 of its width.
                MeshKit.Ellipsoid(iris, centre + outward * 0.003f,
                    new Vector3(reach, reach, reach * 0.55f), rot, 14, 8);

                var pupil = new MeshBuilder();
                // Further out than the iris by 0.4 of reach, so it shows on top of it.
                MeshKit.Ellipsoid(pupil, centre + outward * (0.003f + reach * 0.4f),
                    new Vector3(reach * 0.42f, reach * 0.55f, reach * 0.25f), rot, 12, 6);

                // A highlight up and forward of the pupil.
                var glintAt = (rot * Vector3.up * 0.45f + Vector3.forward * 0.25f) * reach;
                var glint = new MeshBuilder();
                MeshKit.Sphere(glint, centre + outward * (0.003f + reach * 0.5f) + glintAt, reach * 0.16f, 8, 5);

                // Parented under the bone's frame, so the frame's turn and offset carry them.
                var frame = rig.Frame(bone, "PigRiding_Eye_" + bone);
                var irisR = MeshKit.Part(frame, "PigRiding_EyeIris", iris.ToMesh("PigRiding_EyeIris"), IrisMat(), false);
                var pupilR = MeshKit.Part(frame, "PigRiding_EyePupil", pupil.ToMesh("PigRiding_EyePupil"), PupilMat(), false);
                var glintR = MeshKit.Part(frame, "PigRiding_EyeGlint", glint.ToMesh("PigRiding_EyeGlint"), GlintMat(), false);
                foreach (var r in new[] { irisR, pupilR, glintR })
                {
                    r.gameObject.layer = rig.Body.gameObject.layer;
                    parts.Add(r.gameObject);
                }
            }
            // Joined once both eyes are built, so the level of detail covers all their parts.
            parts.JoinLod(rig.Root);
            return go;
        }

        // The iris glows a little so it is readable anywhere.
        private static Material IrisMat()
        {
            // One shared material each, made on first use and never rebuilt.
            if (_iris != null) return _iris;
            _iris = Make("PigRiding_EyeIris", new Color(0.95f, 0.62f, 0.14f), 0.75f);
            _iris.EnableKeyword("_EMISSION");
            _iris.SetColor("_EmissionColor", new Color(0.42f, 0.24f, 0.04f));
            return _iris;
        }

        // The highlight: a pinprick of near-white.
        private static Material GlintMat()
        {
            if (_glint != null) return _glint;
            _glint = Make("PigRiding_EyeGlint", new Color(1f, 0.97f, 0.9f), 0.9f);
            _glint.EnableKeyword("_EMISSION");
            _glint.SetColor("_EmissionColor", new Color(0.8f, 0.78f, 0.7f));
            return _glint;
        }

        // Dark and glossy.
        private static Material PupilMat()
        {
            if (_pupil == null)
                _pupil = Make("PigRiding_EyePupil", new Color(0.03f, 0.025f, 0.02f), 0.9f);
            return _pupil;
        }

        private static Material Make(string name, Color c, float gloss)
        {
            // Falls back to the legacy diffuse shader when Standard is not found; gloss and
            // metallic are set only where the shader has them.
            var m = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
            { name = name, hideFlags = HideFlags.HideAndDontSave, color = c };
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            return m;
        }
    }
}
