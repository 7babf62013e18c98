using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using PigRiding.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace PigRiding.Visual
{
    // Boar tack as DRAPED geometry: body shells projected onto the live
    // body, plus rigid parts (seat, straps, bags, plates) attached to
    // named bones. Shells share the body's bones, so they follow every
    // stride.
    internal static class TackModel
    {
        // Shells are sealed by a hem: every boundary edge of the included
        // triangles gets a band pushed back in towards the skin.

        /// <summary>A draped shell: an include predicate over the rest
        /// vertices, its push-out offset, materials, and the hem depth.</summary>
        private sealed class Shell
        {
            public Func<int, bool> Include;
            public float Offset;
            public Material Mat;
            public Material Hem;
            public string Name;
            public float HemDepth = 0.02f;
            public float UvTiles = 4f;
        }

        // Saddle seat band along z, from its rear edge to its front edge.
        private const float SeatBack = -0.24f;
        private const float SeatFront = 0.16f;

        // Panniers hang at this axial position over the loin.
        private const float BagZ = -0.33f;

        private static RestBody _boarRest;

        // ---------------------------------------------------------------
        // Rigid parts: meshes grouped by bone and material, built in the
        // rest pose and attached to their bone's frame.
        // ---------------------------------------------------------------

        private sealed class Build
        {
            public RestBody Rest;
            public TierMats M;
            public int Q;
            public readonly Dictionary<string, PartSet> Rigid = new Dictionary<string, PartSet>();
            public readonly List<Shell> Shells = new List<Shell>();

            public MeshBuilder On(string bone, Material mat)
            {
                // A part set is made on first use, one per bone.
                if (!Rigid.TryGetValue(bone, out var set)) Rigid[bone] = set = new PartSet();
                return set[mat];
            }
        }

        private sealed class Baked
        {
            public readonly List<(string bone, Mesh mesh, Material mat)> Rigid = new List<(string, Mesh, Material)>();
            public readonly List<(string name, Mesh mesh, Material[] mats)> Shells = new List<(string, Mesh, Material[])>();
        }

        private static readonly Dictionary<(RestBody, TackKind, int), Baked> Looks =
            new Dictionary<(RestBody, TackKind, int), Baked>();

        private static Baked Bake(RestBody rest, TackKind kind, int quality)
        {
            // Meshes are keyed by rest body, kind and quality and shared by every boar that
            // matches. They must not be changed per instance.
            if (Looks.TryGetValue((rest, kind, quality), out var b)) return b;
            var build = Compose(rest, kind, quality);
            b = new Baked();
            foreach (var kv in build.Rigid)
                foreach (var (mesh, mat) in kv.Value.Bake($"PigRiding_{kind}_{kv.Key}")) b.Rigid.Add((kv.Key, mesh, mat));
            foreach (var s in build.Shells)
            {
                var m = MakeShell(rest, s, true);
                // Shells with no included triangles are left out.
                if (m != null) b.Shells.Add((s.Name, m, new[] { s.Mat, s.Hem }));
            }
            Looks[(rest, kind, quality)] = b;
            return b;
        }

        /// <summary>Rigid parts under the rig's bone frames, plus one
        /// skinned renderer per shell placed like the body and sharing
        /// its bones.</summary>
        public static GameObject BuildOnBoar(BodyRig rig, TackKind kind, int quality)
        {
            // Returns null when there is no tack or the rig is not valid.
            if (rig == null || !rig.Valid || kind == TackKind.None) return null;
            var b = Bake(rig.Rest, kind, quality);
            var go = new GameObject("PigRiding_Look");
            go.transform.SetParent(rig.Root, false);
            var lp = go.AddComponent<LookParts>();
            // All tack takes the body's layer.
            int layer = rig.Body.gameObject.layer;

            foreach (var (bone, mesh, mat) in b.Rigid)
            {
                // Each rigid mesh, built in rest pose, goes under the rig's frame for its bone.
                var r = MeshKit.Part(rig.Frame(bone, "PigRiding_" + bone), "PigRiding_Part", mesh, mat, true);
                r.gameObject.layer = layer;
                lp.Add(r.gameObject);
            }
            var body = rig.Body.transform;
            foreach (var (name, mesh, mats) in b.Shells)
            {
                var shell = new GameObject("PigRiding_" + name);
                shell.layer = layer;
                shell.transform.SetParent(body.parent, false);
                shell.transform.localPosition = body.localPosition;
                shell.transform.localRotation = body.localRotation;
                shell.transform.localScale = body.localScale;
                var r = shell.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = mesh;
                r.bones = rig.Body.bones;
                r.rootBone = rig.Body.rootBone;
                r.sharedMaterials = mats; // (skin, hem) — same order as triangle submeshes
                // The body's bounds are reused, so the shells are culled together with the body.
                r.localBounds = rig.Body.localBounds;
                r.shadowCastingMode = ShadowCastingMode.On;
                lp.Add(shell);
            }
            lp.JoinLod(rig.Root);
            return go;
        }

        /// <summary>An unskinned assembly for item display, built on the
        /// boar's rest pose and centred on its bounds. Empty if the boar
        /// prefab is not available.</summary>
        public static GameObject BuildItem(TackKind kind, int quality)
        {
            var rest = BoarRest();
            var go = new GameObject("PigRiding_Item_" + kind);
            if (rest == null) return go;
            // Compose is called directly here, so item builds bypass the cache and make new meshes
            // on every call.
            var b = Compose(rest, kind, quality);
            foreach (var kv in b.Rigid) kv.Value.Emit(go.transform, "tack");
            foreach (var s in b.Shells)
            {
                var m = MakeShell(rest, s, false);
                if (m != null) MeshKit.Part(go.transform, s.Name, m, s.Mat, true).sharedMaterials = new[] { s.Mat, s.Hem };
            }
            MeshKit.CenterOnBounds(go);
            return go;
        }

        internal static RestBody BoarRest()
        {
            // Only a found prefab is cached. While it is missing this returns null and looks again
            // on the next call.
            if (_boarRest != null) return _boarRest;
            GameObject prefab = null;
            // Any exception from the lookup counts as the prefab being unavailable.
            try { prefab = PrefabManager.Instance.GetPrefab("Boar"); } catch (Exception) { }
            if (prefab == null) return null;
            return _boarRest = RestBody.For(RestBody.BodyRenderer(prefab.transform), prefab.transform);
        }

        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform c in go.transform) SetLayer(c.gameObject, layer);
        }

        // ---------------------------------------------------------------
        // Composition: draped shells for coat / saddle pad / bag pad,
        // rigid pieces for the rest.
        // ---------------------------------------------------------------

        // Legs and tail, by dominant bone.
        private static bool IsLeg(RestBody r, int v)
        {
            return Array.IndexOf(LegBones, r.DominantBoneName(v)) >= 0;
        }

        private static Build Compose(RestBody rest, TackKind kind, int quality)
        {
            var b = new Build { Rest = rest, M = Mats.For(quality), Q = quality };
            bool ride = TackRules.IsRideable(kind), bags = TackRules.HasBags(kind);
            var bard = TackRules.BardingOf(kind);

            // ----- Coat: draped over the body and the top of the neck.
            if (bard != Barding.None) Coat(b, bard);

            // ----- Saddle: pad shell, seat, cinch, stirrups and girth.
            if (ride) Saddle(b, bard);

            // ----- Panniers: bulging pillows off the loin line. ---------
            if (bags) Bags(b, ride, bard);

            // ----- Plates for heavy barding, studs for light. ----------
            if (bard == Barding.Heavy) Plates(b, ride, bags);
            else if (bard == Barding.Light) Studs(b, ride, bags);
            return b;
        }

        /// <summary>The draped coat: the top of the neck, and the body
        /// between tail and head above a height floor, leaving out the
        /// head, ears, eyes and lower legs.</summary>
        private static void Coat(Build b, Barding bard)
        {
            var r = b.Rest;
            b.Shells.Add(new Shell
            {
                Name = "Coat", Offset = 0.024f, Mat = b.M.Cloth, Hem = b.M.Strap, HemDepth = 0.03f, UvTiles = 5f,
                Include = v =>
                {
                    var p = r.Verts[v];
                    var bone = r.DominantBoneName(v);
                    if (bone == "Neck")
                        return p.y > r.TopAt(p.z) - (bard == Barding.Heavy ? 0.2f : 0.15f)
                               && p.z < BoarShape.NeckEnd; // up to the head joint
                    if (bone == "Head" || bone == "Jaw" || bone.Contains("Ear") || bone.Contains("Eye"))
                        return false;
                    if (p.z < BoarShape.CoatBack || p.z > BoarShape.CoatFront) return false; // tail out; body to the joints
                    // Leg and tail vertices are kept only above 0.8, where they join the body.
                    if (IsLeg(r, v) && p.y < 0.8f) return false;
                    return p.y > BoarShape.CoatLow;
                },
            });
        }

        private static void Saddle(Build b, Barding bard)
        {
            var r = b.Rest;
            var m = b.M;
            // The coat's offset is 0.024, so over barding the pad rides 0.012 above it. fz then
            // keeps the seat another 0.012 above the pad.
            float lift = bard != Barding.None ? 0.036f : 0.024f;
            b.Shells.Add(new Shell
            {
                Name = "Pad", Offset = lift, Mat = m.Pelt, Hem = m.Strap, HemDepth = 0.025f, UvTiles = 3f,
                Include = v =>
                {
                    var p = r.Verts[v];
                    // The pad spans z from -0.32 to 0.23, that is 0.08 behind and 0.07 ahead of
                    // the seat.
                    if (p.z < SeatBack - 0.08f || p.z > SeatFront + 0.07f) return false;
                    if (IsLeg(r, v)) return false;
                    return p.y > r.TopAt(p.z) - 0.3f; // the torso column only
                },
            });

            // Seat: a slab over the back from SeatBack to SeatFront,
            // thicker towards its ends and thinner towards the flanks.
            float fz = lift + 0.012f;
            var rows = new Vector3[9, 15];
            var outer = new Vector3[9, 15];
            for (int i = 0; i < 9; i++)
            {
                float z = Mathf.Lerp(SeatBack, SeatFront, i / 8f);
                for (int j = 0; j < 15; j++)
                {
                    float th = Mathf.Lerp(-64f, 64f, j / 14f);
                    var t = Surf(r, z, th, out var n);
                    // ax is 0 at z = -0.04, the seat's middle, and 1 at either end. Thickness is
                    // 0.055 over the spine at the ends and 0.035 mid-seat, less 0.015 at the ±64°
                    // flanks.
                    float ax = Mathf.Abs((z - -0.04f) / 0.2f);
                    rows[i, j] = t + n * fz;
                    outer[i, j] = t + n * (fz + 0.035f + 0.02f * ax * ax - 0.015f * Mathf.Abs(th) / 64f);
                }
            }
            Slab(b.On("Spine1", m.Leather), rows, outer, 3f);

            // Cinch: a tube arched over the front of the seat, with a
            // metal boss at its top.
            var cinch = new List<Vector3>();
            // The limit of 46.1 lets float steps still reach the end. This gives 13 nodes from -46
            // to 45.2, and node 6 at -0.4 sits over the spine, where the boss goes.
            for (float th = -46f; th <= 46.1f; th += 7.6f)
            {
                var t = Surf(r, 0.17f, th, out var n);
                // Arch height is 0.06 + 0.06·cos(1.6θ): 0.12 over the spine and about 0.077 at
                // ±46°.
                cinch.Add(t + n * (fz + 0.06f + 0.06f * Mathf.Cos(th * Mathf.Deg2Rad * 1.6f)));
            }
            Tube(b.On("Spine1", m.Leather), cinch, 0.03f, 8);
            var buckle = cinch[cinch.Count / 2];
            MeshKit.Ellipsoid(b.On("Spine1", m.Metal), buckle + Vector3.up * 0.012f, new Vector3(0.035f, 0.025f, 0.035f), Quaternion.identity, 10, 6);

            // Cantle: a ledge rising back from the seat's rear edge,
            // tallest over the spine.
            var inner = new Vector3[2, 13];
            var outR = new Vector3[2, 13];
            for (int j = 0; j < 13; j++)
            {
                float th = Mathf.Lerp(-52f, 52f, j / 12f);
                var t = Surf(r, SeatBack, th, out var n);
                var s = t + n * (fz + 0.03f);
                // Ledge length is 0.12 over the spine and about 0.049 at ±52°. It leans back along
                // n plus 0.35 of -z before normalising.
                float ledge = 0.03f + 0.09f * Mathf.Cos(th * Mathf.Deg2Rad * 1.5f);
                var q = s + (n + Vector3.back * 0.35f).normalized * ledge;
                // The two sheets sit 0.012 either side in z, giving the ledge a thickness of
                // 0.024.
                inner[0, j] = s + Vector3.forward * 0.012f;
                inner[1, j] = q + Vector3.forward * 0.012f;
                outR[0, j] = s - Vector3.forward * 0.012f;
                outR[1, j] = q - Vector3.forward * 0.012f;
            }
            Slab(b.On("Spine1", m.Leather), inner, outR, 3f);

            // Per side: a flank skirt with a row of studs, and a hanging
            // stirrup strap with its ring and tread.
            const float offDir = 92f;
            foreach (int side in new[] { -1, 1 })
            {
                var skirt = new Vector3[6, 6];
                var skirtOut = new Vector3[6, 6];
                for (int i = 0; i < 6; i++)
                {
                    float z = Mathf.Lerp(-0.19f, 0.09f, i / 5f);
                    for (int j = 0; j < 6; j++)
                    {
                        float th = side * Mathf.Lerp(56f, 98f, j / 5f);
                        var t = Surf(r, z, th, out var n);
                        skirt[i, j] = t + n * (fz - 0.004f);
                        skirtOut[i, j] = t + n * (fz + 0.01f);
                    }
                }
                Slab(b.On("Spine1", m.Leather), skirt, skirtOut, 3f);
                // Steps of -0.16, -0.085, -0.01 and 0.065 give four studs per side.
                for (float z = -0.16f; z < 0.08f; z += 0.075f)
                {
                    var sp = Surf(r, z, side * 60f, out var n);
                    MeshKit.Sphere(b.On("Spine1", m.Metal), sp + n * (fz + 0.03f), 0.011f, 8, 5);
                }

                const float bz = BoarShape.StirrupZ;
                float bth = side * offDir;
                var bt = Surf(r, bz, bth, out var bn);
                var mid = bt + bn * (fz + 0.02f);
                const float bottom = BoarShape.StirrupBottom;
                // The strap spans from 0.08 above the fixed bottom height 0.4 up to mid. With
                // mid.y = 0.9 its centre is 0.69 and its height 0.42; the ring sits at 0.435 and
                // the tread at 0.395.
                var buckleAt = new Vector3(mid.x + side * 0.012f, (mid.y + bottom) * 0.5f + 0.04f, mid.z);
                MeshKit.Box(b.On("Spine1", m.Strap), buckleAt, new Vector3(0.008f, mid.y - bottom - 0.08f, 0.032f), Quaternion.identity, 6f);
                MeshKit.Torus(b.On("Spine1", m.Metal), new Vector3(buckleAt.x, bottom + 0.035f, mid.z), Quaternion.Euler(0, 0, 90), 0.045f, 0.008f, 14, 6, 1f, 1f);
                MeshKit.Box(b.On("Spine1", m.Metal), new Vector3(buckleAt.x, bottom - 0.005f, mid.z), new Vector3(0.06f, 0.01f, 0.06f), Quaternion.identity, 2f);
            }

            // Girth: a hoop around the barrel under the seat.
            Girth(b, "Spine1", BoarShape.GirthZ, fz - 0.01f, m.Strap, m.Metal);
        }

        /// <summary>Panniers: one rounded pillow per side, hung off the
        /// flank at BagZ and standing off further over barding, with a
        /// strap over the back holding both.</summary>
        private static void Bags(Build b, bool ride, Barding bard)
        {
            var r = b.Rest;
            var m = b.M;
            // Bags stand off further over thicker barding: 0.07 heavy, 0.045 light, 0.025 bare.
            float hang = bard == Barding.Heavy ? 0.07f : bard == Barding.Light ? 0.045f : 0.025f;
            if (!ride && bard == Barding.None)
            {
                // Without saddle or barding the bags get a pad and a
                // girth of their own.
                b.Shells.Add(new Shell
                {
                    Name = "BagPad", Offset = 0.022f, Mat = m.Pelt, Hem = m.Strap, UvTiles = 3f,
                    Include = v =>
                    {
                        var p = r.Verts[v];
                        return p.z > BagZ - 0.16f && p.z < BagZ + 0.14f
                               && !IsLeg(r, v) && p.y > r.TopAt(p.z) - 0.2f;
                    },
                });
                Girth(b, "Spine", BagZ + 0.12f, 0.01f, m.Strap, m.Metal);
            }
            float top = r.TopAt(BagZ);

            foreach (int side in new[] { -1, 1 })
            {
                var root = Surf(r, BagZ, side * 96f, out var inward);
                // Sizes grow with quality: at Q = 3, w = 0.111, h = 0.256 and d = 0.276.
                float w = 0.09f + 0.007f * b.Q; // across the flank
                float h = 0.22f + 0.012f * b.Q;
                float d = 0.24f + 0.012f * b.Q; // fore-aft: long
                // The inner face sits hang out from the flank root, and the bag's top sits 0.1
                // below the top line.
                var c = new Vector3(root.x + side * (hang + w * 0.5f), top - 0.1f - h * 0.5f, BagZ);
                const float tilt = 6f;
                // The tilt sign flips with side, so the two bags mirror each other.
                var tiltDir = Quaternion.Euler(0, 0, -side * tilt);
                // Pillow, a flap over its top, and a side strap with its
                // buckle.
                var mb = b.On("Spine", m.Leather);
                Pillow(mb, c, new Vector3(w, h, d), tiltDir);
                var squash = c + tiltDir * new Vector3(side * 0.006f, h * 0.3f, 0f);
                MeshKit.Box(mb, squash, new Vector3(w + 0.016f, h * 0.42f, d + 0.02f), tiltDir, 3f);
                var skirt = c + tiltDir * new Vector3(side * (w * 0.5f + 0.012f), h * 0.1f, 0f);
                MeshKit.Box(b.On("Spine", m.Strap), skirt, new Vector3(0.006f, h * 0.55f, 0.04f), tiltDir, 6f);
                MeshKit.Box(b.On("Spine", m.Metal), skirt + tiltDir * new Vector3(side * 0.004f, -h * 0.05f, 0f), new Vector3(0.008f, 0.032f, 0.05f), tiltDir, 2f);
            }

            // Strap over the back from one bag to the other.
            var root2 = new Vector3[2, 17];
            var out2 = new Vector3[2, 17];
            for (int j = 0; j < 2; j++)
            {
                float z = BagZ + (j == 0 ? -0.035f : 0.035f);
                for (int i = 0; i < 17; i++)
                {
                    // The strap ends at ±96°, the same angle the bags hang from.
                    float th = Mathf.Lerp(-96f, 96f, i / 16f);
                    var t = Surf(r, z, th, out var n);
                    root2[j, i] = t + n * (hang - 0.004f);
                    out2[j, i] = t + n * (hang + 0.006f);
                }
            }
            Slab(b.On("Spine", m.Strap), root2, out2, 6f);
        }

        /// <summary>Heavy barding: rows of plates along the body, skipped
        /// under the seat and narrowed beside the bags, plates down the
        /// neck, and a chamfron over the head.</summary>
        private static void Plates(Build b, bool ride, bool bags)
        {
            var r = b.Rest;
            var m = b.M;
            // Ten rows run from 0.4 down to about -0.455. With a saddle, rows within 0.05 of the
            // seat band are skipped, and rows within 0.2 of BagZ narrow to ±62° beside the bags.
            for (float z = BoarShape.PlatesFront; z > BoarShape.PlatesBack; z -= BoarShape.PlateStep)
            {
                if (ride && z > SeatBack - 0.05f && z < SeatFront + 0.05f) continue;
                Lame(b, NearestSpine(r, z), z, 0.055f,
                    bags && Mathf.Abs(z - BagZ) < 0.2f ? 62f : 80f,
                    0.3f, m);
            }
            foreach (float z in BoarShape.NeckPlates) Lame(b, "Neck", z, 0.045f, 66f, 0.2f, m);

            // Chamfron: a grid cast straight down onto the head from
            // above; a miss falls back to the top line at that z.
            var plate = new Vector3[6, 7];
            var outF = new Vector3[6, 7];
            for (int i = 0; i < 6; i++)
            {
                float z = Mathf.Lerp(BoarShape.BrowFrom, BoarShape.BrowTo, i / 5f);
                float half = Mathf.Lerp(0.085f, 0.05f, i / 5f);
                for (int j = 0; j < 7; j++)
                {
                    float x = Mathf.Lerp(-half, half, j / 6f);
                    var p = new Vector3(x, 1.8f, z);
                    // Rays start at height 1.8 and may travel 2.
                    if (!r.Cast(p, Vector3.down, out var ht, out _, 2f))
                        ht = new Vector3(x, r.TopAt(z), z);
                    plate[i, j] = ht + Vector3.up * 0.018f;
                    outF[i, j] = ht + Vector3.up * 0.032f;
                }
            }
            Slab(b.On("Head", m.Plate), plate, outF, 4f);
            // A ridge along the chamfron's middle.
            Tube(b.On("Head", m.Metal), new List<Vector3> { outF[0, 3] + Vector3.up * 0.004f, outF[5, 3] + Vector3.up * 0.004f }, 0.007f, 6);
        }

        /// <summary>One plate row: a 3x13 grid over the surface at axial
        /// position zc, with three rivets on the middle row.</summary>
        private static void Lame(Build b, string bone, float zc, float half, float spread, float axisDepth, TierMats m)
        {
            var r = b.Rest;
            var plate = new Vector3[3, 13];
            var outF = new Vector3[3, 13];
            for (int i = 0; i < 3; i++)
            {
                // Rows sit at zc - half, zc and zc + half.
                float z = zc - half + 2f * half * i / 2f;
                for (int j = 0; j < 13; j++)
                {
                    float th = Mathf.Lerp(-spread, spread, j / 12f);
                    var t = Surf(r, z, th, out var n, axisDepth);
                    // Raise grows from 0 to 0.01 across the rows, so the front row sits highest.
                    float raise = 0.048f + 0.01f * (i / 2f);
                    plate[i, j] = t + n * raise;
                    outF[i, j] = t + n * (raise + 0.012f);
                }
            }
            Slab(b.On(bone, m.Plate), plate, outF, 4f);
            var metalP = b.On(bone, m.Metal);
            // Column 6 is theta 0, over the spine; columns 1 and 11 are symmetric about it.
            foreach (int j in new[] { 1, 6, 11 })
                MeshKit.Sphere(metalP, outF[1, j], 0.01f, 8, 5);
        }

        private static void Studs(Build b, bool ride, bool bags)
        {
            var r = b.Rest;
            var spots = new List<Vector3>();
            for (int i = 0; i < r.Verts.Length; i++)
            {
                var p = r.Verts[i];
                var bone = r.DominantBoneName(i);
                if (p.z < -0.48f || p.z > 0.42f || p.y < 0.58f) continue;
                if (IsLeg(r, i) || bone == "Neck" || bone == "Head") continue;
                if (ride && p.z > SeatBack - 0.1f && p.z < SeatFront + 0.08f && p.y > r.TopAt(p.z) - 0.3f) continue;
                if (bags && Mathf.Abs(p.z - BagZ) < 0.2f) continue;
                bool crowd = false;
                // Greedy spacing skips any vertex within 0.12 of an earlier stud, so the layout
                // depends on vertex order.
                foreach (var s in spots) if ((s - p).sqrMagnitude < 0.12f * 0.12f) { crowd = true; break; }
                if (crowd) continue;
                spots.Add(p);
                MeshKit.Sphere(b.On(bone, b.M.Metal), p + r.Normals[i] * 0.034f, 0.013f, 8, 5);
            }
        }

        /// <summary>A girth belt: 25 nodes around the barrel at z, each
        /// cast onto the body from outside, with a buckle plate at node 6.</summary>
        private static void Girth(Build b, string bone, float z,
            float offset, Material strap, Material metal)
        {
            var r = b.Rest;
            var outer = new Vector3[2, 25];
            var inner = new Vector3[2, 25];
            // Hoop centre halfway between the back line and the belly.
            float centre = (r.TopAt(z) + BoarShape.Belly) * 0.5f;
            for (int j = 0; j < 2; j++)
            {
                float zj = z + (j == 0 ? -0.025f : 0.025f);
                for (int i = 0; i < 25; i++)
                {
                    // 25 nodes sit 15° apart. Node 24 at 360° repeats node 0 to close the hoop,
                    // and node 6 at 90° is on the +x flank, where the buckle plate goes.
                    float th = i * 360f / 24f;
                    var dir = new Vector3(Mathf.Sin(th * Mathf.Deg2Rad), Mathf.Cos(th * Mathf.Deg2Rad), 0f);
                    var c = new Vector3(0f, centre, zj);
                    if (!r.Cast(c + dir * 1.2f, -dir, out var p, out var n, 2f))
                    {
                        // The fallback ellipse has half-width 0.22 and a half-height of half the
                        // back-to-belly span.
                        p = c + Vector3.Scale(dir, new Vector3(BoarShape.HalfWidth, (r.TopAt(z) - BoarShape.Belly) * 0.5f, 0f));
                        n = dir;
                    }
                    outer[j, i] = p + n * (offset + 0.004f);
                    inner[j, i] = p + n * (offset + 0.012f);
                }
            }
            Slab(b.On(bone, strap), outer, inner, 6f);
            var sp = inner[0, 6] * 0.5f + inner[1, 6] * 0.5f;
            MeshKit.Box(b.On(bone, metal), sp + Vector3.right * 0.006f, new Vector3(0.012f, 0.05f, 0.06f), Quaternion.identity, 2f);
        }

        // ---------------------------------------------------------------
        // Draping geometry.
        // ---------------------------------------------------------------

        private static string NearestSpine(RestBody r, float z)
        {
            string best = "Spine1";
            float bestDz = float.MaxValue;
            foreach (var name in SpineBones)
            {
                float dz = Mathf.Abs(r.BonePosition(name).z - z);
                // Strict less-than keeps the earlier name on a tie.
                if (dz < bestDz) { bestDz = dz; best = name; }
            }
            return best;
        }

        /// <summary>The carrying surface at axial position z: the body
        /// there, hit by a ray cast inward along theta (0 = over the top,
        /// 90 = flank) toward an axis axisDepth below the top line. The
        /// normal leans toward the ray direction; a miss falls back to an
        /// ellipse around that axis.</summary>
        private static Vector3 Surf(RestBody r, float z, float thetaDeg, out Vector3 normal, float axisDepth = BoarShape.Axis)
        {
            float th = thetaDeg * Mathf.Deg2Rad;
            // Theta is measured from +y towards +x: 0 is straight up, 90 is the +x flank, and
            // negative angles give the -x flank.
            var dir = new Vector3(Mathf.Sin(th), Mathf.Cos(th), 0f);
            var cast = new Vector3(0f, r.TopAt(z) - axisDepth, z);
            // The ray starts 1.2 out along dir and may travel 2, so it reaches 0.8 past the axis
            // and meets the outer surface first.
            if (r.Cast(cast + dir * 1.2f, -dir, out var p, out normal, 2f))
            {
                // The hit normal is blended 40/60 with the ray direction, so offsets along it stay
                // closer to radial than the raw surface normal.
                normal = (normal * 0.4f + dir * 0.6f).normalized;
                return p;
            }
            normal = dir;
            // Fallback ellipse with half-width 0.22 and half-height axisDepth, so at theta 0 it
            // lands exactly on the top line.
            return cast + Vector3.Scale(dir, new Vector3(BoarShape.HalfWidth, axisDepth, 0f));
        }

        /// <summary>Closes two sheets into a slab: both faces, plus one rim
        /// quad per perimeter edge, each turned to face away from the
        /// slab's interior.</summary>
        private static void Slab(MeshBuilder mb, Vector3[,] inner, Vector3[,] outer, float uvPerMeter)
        {
            int ni = inner.GetLength(0), nj = inner.GetLength(1);
            Vector3 Mid(int i, int j) => (inner[i, j] + outer[i, j]) * 0.5f;

            // Interior midpoint next to an edge — the "inside" the rim
            // faces must point away from.
            Vector3 Inside(int i, int j)
            {
                // Steps one row or column into the grid from an edge; a grid only one wide in that
                // direction uses the index itself. With two rows, row 0 looks at row 1 and row 1
                // at row 0.
                int a = ni < 2 ? i : i == 0 ? 1 : i == ni - 1 ? ni - 2 : i;
                int cc = nj < 2 ? j : j == 0 ? 1 : j == nj - 1 ? nj - 2 : j;
                return Mid(a, cc);
            }

            Grid(mb, outer, inner, uvPerMeter);
            Grid(mb, inner, outer, uvPerMeter);

            // Perimeter loop of (i,j) index pairs; every rim edge is a
            // quad between the faces.
            var loop = new List<(int, int)>();
            // The perimeter walks row 0, then the last column, the last row backwards, and column
            // 0 back up. A 9x15 grid gives 15+8+14+7 = 44 edges, and the modulo closes the loop.
            for (int j = 0; j < nj; j++) loop.Add((0, j));
            for (int i = 1; i < ni; i++) loop.Add((i, nj - 1));
            for (int j = nj - 2; j >= 0; j--) loop.Add((ni - 1, j));
            for (int i = ni - 2; i > 0; i--) loop.Add((i, 0));
            for (int k = 0; k < loop.Count; k++)
            {
                var (i0, j0) = loop[k];
                var (i1, j1) = loop[(k + 1) % loop.Count];
                var o0 = outer[i0, j0];
                var o1 = outer[i1, j1];
                var n1 = inner[i1, j1];
                var n0 = inner[i0, j0];
                // One quad, one face normal, flipped outward if needed.
                var rn = Vector3.Cross(o1 - o0, n0 - o0).normalized;
                var ctr = (o0 + o1 + n1 + n0) * 0.25f;
                var inside = (Inside(i0, j0) + Inside(i1, j1)) * 0.5f;
                if (Vector3.Dot(rn, ctr - inside) < 0f) rn = -rn;
                Face(mb, o0, o1, n1, n0, rn, uvPerMeter);
            }
        }

        /// <summary>A vertex grid with normals facing away from the other
        /// sheet and quads wound to match them; UVs from arc length.</summary>
        private static void Grid(MeshBuilder mb, Vector3[,] p, Vector3[,] other, float uvPerMeter)
        {
            int ni = p.GetLength(0);
            int nj = p.GetLength(1);
            var id = new int[ni, nj];
            var u0 = new float[nj];
            for (int i = 0; i < ni; i++)
            {
                float v = 0f;
                for (int j = 0; j < nj; j++)
                {
                    var du = p[Mathf.Min(i + 1, ni - 1), j] - p[Mathf.Max(i - 1, 0), j];
                    var dv = p[i, Mathf.Min(j + 1, nj - 1)] - p[i, Mathf.Max(j - 1, 0)];
                    var n = Vector3.Cross(du, dv).normalized;
                    // The central-difference normal is flipped to face away from the other sheet.
                    // At grid edges the differences are one-sided.
                    if (Vector3.Dot(n, p[i, j] - other[i, j]) < 0f) n = -n;
                    // u accumulates arc length down each column and v along each row, so texture
                    // density follows uvPerMeter in real distance.
                    if (i > 0) u0[j] += (p[i, j] - p[i - 1, j]).magnitude;
                    if (j > 0) v += (p[i, j] - p[i, j - 1]).magnitude;
                    id[i, j] = mb.Add(p[i, j], n, new Vector2(u0[j], v) * uvPerMeter);
                }
            }
            for (int i = 0; i + 1 < ni; i++)
                for (int j = 0; j + 1 < nj; j++)
                {
                    int a = id[i, j], b = id[i, j + 1], c = id[i + 1, j + 1], d = id[i + 1, j];
                    var chosen = Vector3.Cross(p[i, j + 1] - p[i, j], p[i + 1, j + 1] - p[i, j]);
                    var vertSum = mb.Normals[a] + mb.Normals[c];
                    // Winding follows the vertex normals at the diagonal a, c.
                    if (Vector3.Dot(chosen, vertSum) >= 0f) mb.Quad(a, b, c, d);
                    else mb.Quad(a, d, c, b);
                }
        }

        /// <summary>A rim quad with UVs from its edge lengths (texture
        /// flows along a→b), wound to face n.</summary>
        private static void Face(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector3 n, float uvPerMeter)
        {
            float lu = (b - a).magnitude * uvPerMeter;
            float lv = (d - a).magnitude * uvPerMeter;
            int v0 = mb.Add(a, n, new Vector2(0, 0));
            int v1 = mb.Add(b, n, new Vector2(lu, 0));
            int v2 = mb.Add(c, n, new Vector2(lu, lv));
            int v3 = mb.Add(d, n, new Vector2(0, lv));
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) >= 0f) mb.Quad(v0, v1, v2, v3);
            else mb.Quad(v0, v3, v2, v1);
        }

        private static void Tube(MeshBuilder mb, List<Vector3> path, float radius, int seg)
        {
            if (path.Count < 2) return;
            var ids = new int[path.Count, seg + 1];
            Vector3 normal = Vector3.zero;
            float along = 0f;
            for (int i = 0; i < path.Count; i++)
            {
                var tan = (path[Mathf.Min(i + 1, path.Count - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
                // The first frame uses up unless the tangent is nearly vertical, in which case it
                // uses right.
                var n0 = i == 0 ? Vector3.Cross(tan, Mathf.Abs(tan.y) < 0.9f ? Vector3.up : Vector3.right).normalized
                                : Vector3.Cross(Vector3.Cross(tan, normal), tan).normalized;
                // Falls back when the projected normal degenerates, which happens when the tangent
                // lines up with the previous normal.
                if (n0.sqrMagnitude < 0.5f) n0 = Vector3.Cross(tan, Vector3.forward).normalized;
                normal = n0;
                var bin = Vector3.Cross(n0, tan);
                if (i > 0) along += (path[i] - path[i - 1]).magnitude;
                // seg + 1 vertices per ring: the last repeats the first position with u = 1, so
                // the texture wraps without a jump.
                for (int s = 0; s <= seg; s++)
                {
                    float ang = s * Mathf.PI * 2f / seg;
                    var radial = n0 * Mathf.Cos(ang) + bin * Mathf.Sin(ang);
                    ids[i, s] = mb.Add(path[i] + radial * radius, radial, new Vector2(s / (float)seg, along * 4f));
                }
            }
            // Quads wound to face along the ring normals; the ends are
            // capped with spheres.
            for (int i = 0; i + 1 < path.Count; i++)
                for (int s = 0; s < seg; s++)
                {
                    int a = ids[i, s], bb = ids[i, s + 1], c = ids[i + 1, s + 1], d = ids[i + 1, s];
                    var pa = mb.Vertices[a]; var pb = mb.Vertices[bb]; var pc = mb.Vertices[c];
                    var o = Vector3.Cross(pb - pa, pc - pa);
                    if (Vector3.Dot(o, mb.Normals[a] + mb.Normals[c]) >= 0f) mb.Quad(a, bb, c, d);
                    else mb.Quad(a, d, c, bb);
                }
            MeshKit.Sphere(mb, path[0], radius, seg, 4);
            MeshKit.Sphere(mb, path[path.Count - 1], radius, seg, 4);
        }

        private static void Pillow(MeshBuilder mb, Vector3 c, Vector3 size, Quaternion rot)
        {
            MeshKit.Box(mb, c, new Vector3(size.x * 0.82f, size.y, size.z * 0.94f), rot, 3f);
            MeshKit.Ellipsoid(mb, c, size * 0.53f, rot, 14, 8);
        }

        /// <summary>Extracts one shell: the included triangles pushed out
        /// along welded normals as submesh 0, and a hem band as submesh 1
        /// — every boundary edge joined to a copy pushed back in by
        /// HemDepth, faced both ways. When skinned, vertices are moved
        /// into mesh space and bone weights and bind poses are kept.</summary>
        private static Mesh MakeShell(RestBody r, Shell s, bool skinned)
        {
            int n = r.Verts.Length;
            var sel = new bool[n];
            // A triangle is kept only if all three of its corners pass.
            for (int i = 0; i < n; i++) sel[i] = s.Include(i);
            // Weld by position key to AVERAGE normals - otherwise each
            // vertex keeps its own normal and seams show along the
            // original triangle outlines.
            var key = new int[n];
            var idByKey = new Dictionary<Vector3Int, int>();
            var wsum = new Dictionary<int, Vector3>();
            for (int i = 0; i < n; i++)
            {
                var v = r.Verts[i];
                // Positions are snapped to a 1/2000 grid, so 0.12345 becomes 247. Vertices
                // duplicated at one position by a split seam fall into the same key.
                var k3 = new Vector3Int(Mathf.RoundToInt(v.x * 2000f), Mathf.RoundToInt(v.y * 2000f), Mathf.RoundToInt(v.z * 2000f));
                if (!idByKey.TryGetValue(k3, out int id)) idByKey[k3] = id = i;
                key[i] = id;
                wsum[id] = (wsum.TryGetValue(id, out var w0) ? w0 : Vector3.zero) + r.Normals[i];
            }

            var tris = new List<int>();
            for (int i = 0; i + 2 < r.Tris.Length; i += 3)
            {
                int a = r.Tris[i], bb = r.Tris[i + 1], c = r.Tris[i + 2];
                if (sel[a] && sel[bb] && sel[c]) { tris.Add(a); tris.Add(bb); tris.Add(c); }
            }
            // No triangle had all three corners included; callers drop a null shell.
            if (tris.Count == 0) return null;

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var weights = new List<BoneWeight>();
            var map = new Dictionary<int, int>();

            int Vert(int vi, float push, bool outer)
            {
                // Inner hem copies use the negative slot -1 - vi, so vertex 0 maps to -1 and
                // vertex 5 to -6. They can never collide with an outer slot, which is the vertex
                // index itself.
                int slot = outer ? vi : -1 - vi;
                // Only vertices at the shell's own offset are cached and shared between faces and
                // hem. Any other push appends a fresh vertex on every call.
                if (push == s.Offset && map.TryGetValue(slot, out var cached)) return cached;
                // Averaged skin normal at the weld, so the shell shades
                // smoothly instead of per facet.
                var nrm = wsum[key[vi]].normalized;
                var o = r.Verts[vi] + nrm * push;
                verts.Add(o);
                norms.Add(nrm);
                // Cylindrical UV: along the body, and around an axis 0.3
                // below its top line.
                float ax = r.TopAt(o.z) - BoarShape.Axis;
                // v is the angle around the axis in radians times 0.25·UvTiles. Atan2 jumps at ±π
                // under the belly, so the texture has a seam there.
                uvs.Add(new Vector2(o.z * s.UvTiles, Mathf.Atan2(o.x, o.y - ax) * 0.25f * s.UvTiles));
                // With no source weight for this index, the vertex gets a default BoneWeight.
                weights.Add(r.Weights != null && vi < r.Weights.Length ? r.Weights[vi] : default);
                if (push == s.Offset) map[slot] = verts.Count - 1;
                return verts.Count - 1;
            }

            // Faces, counting how often each welded edge is used so the
            // boundary edges (used once) can be found.
            var faces = new List<int>();
            var edgeCount = new Dictionary<long, int>();
            for (int i = 0; i < tris.Count; i += 3)
            {
                faces.Add(Vert(tris[i], s.Offset, true));
                faces.Add(Vert(tris[i + 1], s.Offset, true));
                faces.Add(Vert(tris[i + 2], s.Offset, true));
                for (int e = 0; e < 3; e++)
                {
                    // Edges are counted by welded key, not raw index. A seam inside the included
                    // region is then used twice and gets no hem; only an edge of exactly one
                    // included triangle counts as boundary.
                    long k = EdgeKey(key[tris[i + e]], key[tris[i + (e + 1) % 3]]);
                    edgeCount[k] = edgeCount.TryGetValue(k, out int c0) ? c0 + 1 : 1;
                }
            }
            // Hem: each boundary edge joined to its pushed-in copy, with
            // triangles in both windings.
            var hem = new List<int>();
            for (int i = 0; i < tris.Count; i += 3)
                for (int e = 0; e < 3; e++)
                {
                    int a = tris[i + e];
                    int b2 = tris[i + (e + 1) % 3];
                    if (edgeCount[EdgeKey(key[a], key[b2])] != 1) continue;
                    int o0 = Vert(a, s.Offset, true);
                    int o1 = Vert(b2, s.Offset, true);
                    int i0 = Vert(a, s.Offset - s.HemDepth, false);
                    int i1 = Vert(b2, s.Offset - s.HemDepth, false);
                    // Four triangles per boundary edge, two in each winding, so the band shows
                    // from both sides whatever the culling.
                    hem.AddRange(new[] { o0, i1, o1, o0, i0, i1, o0, o1, i1, o0, i1, i0 });
                }
            if (skinned)
            {
                for (int i = 0; i < verts.Count; i++)
                {
                    // A skinned renderer reads vertices in the body mesh's own space, matching the
                    // bind poses copied below. The item build keeps rest-root space.
                    verts[i] = r.RootToMesh.MultiplyPoint3x4(verts[i]);
                    norms[i] = r.RootToMesh.MultiplyVector(norms[i]).normalized;
                }
            }

            var mesh = new Mesh { name = "PigRiding_" + s.Name };
            // 16-bit indices stop at 65535, so larger shells switch to 32-bit indices.
            if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(faces, 0, true);
            mesh.SetTriangles(hem, 1, true);
            if (skinned)
            {
                mesh.boneWeights = weights.ToArray();
                mesh.bindposes = r.BindPoses;
            }
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static long EdgeKey(int a, int b)
        {
            // The smaller index goes in the high 32 bits, so (a, b) and (b, a) give the same key.
            // The uint cast keeps b from sign-extending into those bits.
            return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        }

        // Legs and tail, by bone name.
        private static readonly string[] LegBones = {
            "L Thigh", "R Thigh", "L Calf", "R Calf", "L HorseLink", "R HorseLink", "L Foot", "R Foot",
            "L Toe0", "R Toe0", "L UpperArm", "R UpperArm", "L Forearm", "R Forearm", "L Hand", "R Hand",
            "L Finger0", "R Finger0", "Tail01", "Tail02", "Tail03" };

        private static readonly string[] SpineBones = { "Neck", "Spine2", "Spine1", "Spine", "Pelvis" };
    }
}
