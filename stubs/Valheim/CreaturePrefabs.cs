// Stand-in for the game's creature prefabs (Valheim) the mod looks up by name: Boar, Boar_piggy, Lox, Neck.
using System;
using System.Collections.Generic;
using UnityEngine;

// Stand-in only (not a game API): builds the creatures in code, with a placeholder skinned body.
public static partial class CreaturePrefabs
{
    // The boar's skeleton in its own space (nose at +z, up at +y): name, parent, rest position.
    private static readonly (string bone, string parent, Vector3 at)[] Skeleton =
    {
        ("Pelvis", null, new Vector3(0f, 0.66f, -0.40f)),
        ("Spine", "Pelvis", new Vector3(0f, 0.68f, -0.22f)),
        ("Spine1", "Spine", new Vector3(0f, 0.70f, -0.02f)),
        ("Spine2", "Spine1", new Vector3(0f, 0.70f, 0.20f)),
        ("Neck", "Spine2", new Vector3(0f, 0.70f, 0.45f)),
        ("Head", "Neck", new Vector3(0f, 0.68f, 0.66f)),
        ("Jaw", "Head", new Vector3(0f, 0.50f, 0.72f)),
        ("Eye L", "Head", new Vector3(-0.155f, 0.725f, 0.81f)),
        ("Eye R", "Head", new Vector3(0.155f, 0.725f, 0.81f)),
        ("L Thigh", "Pelvis", new Vector3(-0.13f, 0.50f, -0.38f)),
        ("L Calf", "L Thigh", new Vector3(-0.13f, 0.30f, -0.38f)),
        ("L HorseLink", "L Calf", new Vector3(-0.13f, 0.16f, -0.38f)),
        ("L Foot", "L HorseLink", new Vector3(-0.13f, 0.06f, -0.38f)),
        ("L Toe0", "L Foot", new Vector3(-0.13f, 0.01f, -0.33f)),
        ("R Thigh", "Pelvis", new Vector3(0.13f, 0.50f, -0.38f)),
        ("R Calf", "R Thigh", new Vector3(0.13f, 0.30f, -0.38f)),
        ("R HorseLink", "R Calf", new Vector3(0.13f, 0.16f, -0.38f)),
        ("R Foot", "R HorseLink", new Vector3(0.13f, 0.06f, -0.38f)),
        ("R Toe0", "R Foot", new Vector3(0.13f, 0.01f, -0.33f)),
        ("L UpperArm", "Spine2", new Vector3(-0.13f, 0.50f, 0.30f)),
        ("L Forearm", "L UpperArm", new Vector3(-0.13f, 0.30f, 0.30f)),
        ("L Hand", "L Forearm", new Vector3(-0.13f, 0.12f, 0.30f)),
        ("L Finger0", "L Hand", new Vector3(-0.13f, 0.02f, 0.34f)),
        ("R UpperArm", "Spine2", new Vector3(0.13f, 0.50f, 0.30f)),
        ("R Forearm", "R UpperArm", new Vector3(0.13f, 0.30f, 0.30f)),
        ("R Hand", "R Forearm", new Vector3(0.13f, 0.12f, 0.30f)),
        ("R Finger0", "R Hand", new Vector3(0.13f, 0.02f, 0.34f)),
        ("Tail01", "Pelvis", new Vector3(0f, 0.78f, -0.55f)),
        ("Tail02", "Tail01", new Vector3(0f, 0.76f, -0.62f)),
        ("Tail03", "Tail02", new Vector3(0f, 0.73f, -0.70f)),
    };

    private static Mesh s_body;
    private static Material s_coat;

    /// <summary>
    /// The creature prefabs, and the boar's tusk weapon, each under one inactive holder so that
    /// they never wake while their copies do. Food, drops and the lox saddle are taken from the
    /// item prefabs given (by name), when there are any.
    /// </summary>
    public static List<GameObject> Build(IList<GameObject> items = null)
    {
        var holder = new GameObject("CreaturePrefabs");
        holder.SetActive(false);
        GameObject Item(string name)
        {
            if (items != null)
                foreach (var i in items)
                    if (i != null && i.name == name) return i;
            return null;
        }

        var tusk = Tusk(holder.transform);
        var boar = Creature(holder.transform, "Boar", true, "$enemy_boar", 10f, Character.Faction.AnimalsVeg, 1f);
        var piggy = Creature(holder.transform, "Boar_piggy", false, "$enemy_boarpiggy", 10f, Character.Faction.AnimalsVeg, 0.5f);
        var lox = Creature(holder.transform, "Lox", true, "$enemy_lox", 1000f, Character.Faction.PlainsMonsters, 2.2f);
        var neck = Creature(holder.transform, "Neck", false, "$enemy_neck", 5f, Character.Faction.ForestMonsters, 0.55f);

        // The boar: a tusk gore, quick on its feet, eats berries and mushrooms, breeds piglets.
        var c = boar.GetComponent<Humanoid>();
        c.m_defaultItems = new[] { tusk };
        Speeds(c, 3f, 3f, 8f);
        var levels = boar.transform.Find("Visual").gameObject.AddComponent<LevelEffects>();
        levels.m_mainRender = boar.GetComponentInChildren<SkinnedMeshRenderer>(true);
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f });
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f });
        var food = new List<ItemDrop>();
        foreach (var name in new[] { "Raspberry", "Blueberries", "Mushroom" })
            if (Item(name) != null) food.Add(Item(name).GetComponent<ItemDrop>());
        Tame(boar, food, 600f, 1800f);
        var breed = boar.AddComponent<Procreation>();
        breed.m_offspring = piggy;
        var drops = boar.AddComponent<CharacterDrop>();
        Drop(drops, Item("RawMeat"), 1, 2, 1f);
        Drop(drops, Item("LeatherScraps"), 1, 2, 1f);
        Drop(drops, Item("TrophyBoar"), 1, 1, 0.15f);

        // The piglet: born tame beside its mother, grows into a boar.
        Speeds(piggy.GetComponent<Character>(), 2f, 2f, 5f);
        Tame(piggy, food, 600f, 1800f);
        var grow = piggy.AddComponent<Growup>();
        grow.m_growTime = 3000f;
        grow.m_grownPrefab = boar;

        // The lox: big, slow to tame, carries its own saddle.
        Speeds(lox.GetComponent<Character>(), 2f, 1.5f, 6f);
        // The game's lox has bite and stomp attacks as default items; here it has none, so it
        // cannot strike.
        lox.GetComponent<Humanoid>().m_defaultItems = new GameObject[0];
        // No food is given, so this lox's MonsterAI consumes nothing and it can never be fed
        // toward taming, unlike the game's lox, which eats barley, cloudberries and flax.
        var loxTame = Tame(lox, new List<ItemDrop>(), 600f, 3000f);
        var saddleGo = new GameObject("Saddle");
        saddleGo.transform.SetParent(lox.transform, false);
        var seat = new GameObject("attachpoint").transform;
        seat.SetParent(saddleGo.transform, false);
        seat.localPosition = new Vector3(0f, 2.1f, -0.1f);
        var saddle = saddleGo.AddComponent<Sadle>();
        saddle.m_attachPoint = seat;
        saddle.m_attachAnimation = "attach_lox";
        saddle.m_hoverText = "$hud_saddle";
        saddle.m_maxUseRange = 6f;
        saddle.m_detachOffset = new Vector3(-1.5f, -1f, 0f);
        saddle.m_maxStamina = 200f;
        // What a player aims at to mount: the saddle's box on the lox's back, around the seat.
        var saddleBox = saddleGo.AddComponent<BoxCollider>();
        saddleBox.center = new Vector3(0f, 2f, -0.1f);
        saddleBox.size = new Vector3(1.4f, 0.5f, 1.8f);
        loxTame.m_saddle = saddle;
        var loxSaddle = Item("SaddleLox");
        if (loxSaddle != null) loxTame.m_saddleItem = loxSaddle.GetComponent<ItemDrop>();
        loxTame.m_dropSaddleOffset = new Vector3(0f, 1.5f, 0f);

        // The neck: a small lizard of the meadows.
        Speeds(neck.GetComponent<Character>(), 2f, 2f, 6f);
        // The game's neck is a Humanoid with a bite attack and drops neck tails and a trophy; this
        // one is a plain Character with no default items and no CharacterDrop, so it neither
        // strikes nor drops anything.
        neck.AddComponent<MonsterAI>();

        return new List<GameObject> { boar, piggy, lox, neck, tusk };
    }

    // The boar's first default item: its tusks as a weapon.
    private static GameObject Tusk(Transform holder)
    {
        var go = new GameObject("boar_base_attack");
        go.transform.SetParent(holder, false);
        var drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "boar_base_attack";
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        shared.m_damages.m_slash = 10f;
        shared.m_attackForce = 30f;
        shared.m_attack = new Attack
        {
            m_attackAnimation = "attack",
            m_attackRange = 1.5f,
            m_attackHeight = 0.6f,
            m_attackAngle = 90f,
        };
        return go;
    }

    // The parts every creature shares: network view, body, collider, character, placeholder look.
    private static GameObject Creature(Transform holder, string name, bool humanoid, string displayName,
        float health, Character.Faction faction, float size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder, false);
        go.AddComponent<ZNetView>();
        var body = go.AddComponent<Rigidbody>();
        body.mass = 50f * size * size * size;
        var cap = go.AddComponent<CapsuleCollider>();
        cap.radius = 0.3f * size;
        cap.height = 0.9f * size;
        cap.center = new Vector3(0f, 0.45f * size, 0f);
        var c = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        c.m_name = displayName;
        c.m_health = health;
        c.m_faction = faction;
        // Every creature gets the boar's skeleton and box body, scaled by size, unlike the game,
        // where each creature has its own model and bones.
        Visual(go.transform, size);
        go.AddComponent<ZSyncAnimation>();
        return go;
    }

    private static void Speeds(Character c, float speed, float walk, float run)
    {
        c.m_speed = speed;
        c.m_walkSpeed = walk;
        c.m_runSpeed = run;
    }

    private static Tameable Tame(GameObject go, List<ItemDrop> food, float fed, float taming)
    {
        var ai = go.AddComponent<MonsterAI>();
        ai.m_consumeItems = new List<ItemDrop>(food);
        ai.m_randomMoveInterval = 10f;
        ai.m_randomMoveRange = 3f;
        var t = go.AddComponent<Tameable>();
        t.m_fedDuration = fed;
        t.m_tamingTime = taming;
        return t;
    }

    private static void Drop(CharacterDrop drops, GameObject prefab, int min, int max, float chance)
    {
        if (prefab != null)
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = min, m_amountMax = max, m_chance = chance });
    }

    // "Visual": the skeleton and the skinned body in a level-of-detail group, scaled to size.
    private static void Visual(Transform root, float size)
    {
        var visual = new GameObject("Visual").transform;
        visual.SetParent(root, false);
        visual.localScale = Vector3.one * size;
        visual.gameObject.AddComponent<Animator>();
        var bones = new Transform[Skeleton.Length];
        var byName = new Dictionary<string, Transform>();
        for (int i = 0; i < Skeleton.Length; i++)
        {
            var (bone, parent, at) = Skeleton[i];
            var t = new GameObject(bone).transform;
            t.SetParent(parent == null ? visual : byName[parent], false);
            t.localPosition = at - (parent == null ? Vector3.zero : Skeleton[Array.FindIndex(Skeleton, s => s.bone == parent)].at);
            bones[i] = byName[bone] = t;
        }
        var bodyGo = new GameObject("Body");
        bodyGo.transform.SetParent(visual, false);
        if (s_body == null) s_body = BodyMesh(bones, bodyGo.transform);
        if (s_coat == null)
        {
            s_coat = new Material(Shader.Find("Custom/Creature")) { name = "boar_coat", color = new Color(0.36f, 0.27f, 0.2f) };
            s_coat.SetFloat("_Hue", 0f);
            s_coat.SetFloat("_Saturation", 0f);
            s_coat.SetFloat("_Value", 0f);
        }
        var skin = bodyGo.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = s_body;
        skin.bones = bones;
        skin.rootBone = bones[0];
        skin.sharedMaterial = s_coat;
        skin.localBounds = s_body.bounds;
        var lod = visual.gameObject.AddComponent<LODGroup>();
        lod.SetLODs(new[] { new LOD(0.02f, new Renderer[] { skin }) });
    }

    // A few boxes, finely divided so that tack can be draped over them, each vertex following one bone.
    private static Mesh BodyMesh(Transform[] bones, Transform body)
    {
        var b = new BoxMesh();
        int Bone(string name) => Array.FindIndex(Skeleton, s => s.bone == name);
        b.Box(new Vector3(-0.22f, 0.32f, -0.55f), new Vector3(0.22f, 0.9f, 0.45f),
            p => Bone(p.z < -0.3f ? "Pelvis" : p.z < -0.12f ? "Spine" : p.z < 0.1f ? "Spine1" : "Spine2"));
        b.Box(new Vector3(-0.17f, 0.45f, 0.42f), new Vector3(0.17f, 0.86f, 0.66f), p => Bone("Neck"));
        b.Box(new Vector3(-0.15f, 0.45f, 0.64f), new Vector3(0.15f, 0.8f, 0.98f), p => Bone("Head"));
        b.Box(new Vector3(-0.1f, 0.36f, 0.7f), new Vector3(0.1f, 0.47f, 1f), p => Bone("Jaw"));
        foreach (int side in new[] { -1, 1 })
        {
            string s = side < 0 ? "L" : "R";
            float x = side * 0.13f;
            b.Box(new Vector3(side * 0.17f, 0.69f, 0.78f), new Vector3(side * 0.145f, 0.76f, 0.84f), p => Bone(side < 0 ? "Eye L" : "Eye R"));
            b.Box(new Vector3(x - 0.06f, 0f, -0.45f), new Vector3(x + 0.06f, 0.42f, -0.31f),
                p => Bone(s + (p.y > 0.4f ? " Thigh" : p.y > 0.22f ? " Calf" : p.y > 0.1f ? " HorseLink" : p.y > 0.03f ? " Foot" : " Toe0")));
            b.Box(new Vector3(x - 0.06f, 0f, 0.23f), new Vector3(x + 0.06f, 0.42f, 0.37f),
                p => Bone(s + (p.y > 0.4f ? " UpperArm" : p.y > 0.2f ? " Forearm" : p.y > 0.06f ? " Hand" : " Finger0")));
        }
        b.Box(new Vector3(-0.03f, 0.7f, -0.75f), new Vector3(0.03f, 0.8f, -0.54f),
            p => Bone(p.z > -0.6f ? "Tail01" : p.z > -0.68f ? "Tail02" : "Tail03"));

        var mesh = new Mesh { name = "boar_body" };
        mesh.vertices = b.Verts.ToArray();
        mesh.normals = b.Normals.ToArray();
        mesh.triangles = b.Tris.ToArray();
        mesh.boneWeights = b.Weights.ToArray();
        var bind = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix * body.localToWorldMatrix;
        mesh.bindposes = bind;
        mesh.RecalculateBounds();
        return mesh;
    }

    private sealed class BoxMesh
    {
        public readonly List<Vector3> Verts = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<int> Tris = new List<int>();
        public readonly List<BoneWeight> Weights = new List<BoneWeight>();

        // Six faces, each a grid of cells about 8 cm across, wound to face outward.
        public void Box(Vector3 min, Vector3 max, Func<Vector3, int> bone)
        {
            var lo = Vector3.Min(min, max);
            var hi = Vector3.Max(min, max);
            for (int axis = 0; axis < 3; axis++)
                foreach (int sign in new[] { -1, 1 })
                {
                    int u = (axis + 1) % 3, v = (axis + 2) % 3;
                    int nu = Mathf.Max(1, Mathf.CeilToInt((hi[u] - lo[u]) / 0.08f));
                    int nv = Mathf.Max(1, Mathf.CeilToInt((hi[v] - lo[v]) / 0.08f));
                    var normal = Vector3.zero;
                    normal[axis] = sign;
                    int first = Verts.Count;
                    for (int i = 0; i <= nu; i++)
                        for (int j = 0; j <= nv; j++)
                        {
                            var p = Vector3.zero;
                            p[axis] = sign < 0 ? lo[axis] : hi[axis];
                            p[u] = Mathf.Lerp(lo[u], hi[u], (float)i / nu);
                            p[v] = Mathf.Lerp(lo[v], hi[v], (float)j / nv);
                            Verts.Add(p);
                            Normals.Add(normal);
                            Weights.Add(new BoneWeight { boneIndex0 = bone(p), weight0 = 1f });
                        }
                    for (int i = 0; i < nu; i++)
                        for (int j = 0; j < nv; j++)
                        {
                            int a = first + i * (nv + 1) + j, b = a + nv + 1, c = b + 1, d = a + 1;
                            if (sign > 0) { Tris.Add(a); Tris.Add(b); Tris.Add(c); Tris.Add(a); Tris.Add(c); Tris.Add(d); }
                            else { Tris.Add(a); Tris.Add(c); Tris.Add(b); Tris.Add(a); Tris.Add(d); Tris.Add(c); }
                        }
                }
        }
    }
}
