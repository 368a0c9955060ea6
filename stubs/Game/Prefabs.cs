// Stand-in for the game (global namespace): the game's prefabs built in code, under an inactive container.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds a small set of game prefabs in code on first access through Get or All, and indexes them
/// by name. They sit under one inactive root so none of them runs, and Build starts over if that
/// root has been destroyed. Effects and sounds come first because items and creatures look them up
/// by name in the same dictionary, and items come before the creatures that carry or drop them. Get
/// gives null for a null or unknown name.
/// </summary>
public static class GamePrefabs
{
    private static GameObject s_root;
    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

    public static GameObject Get(string name)
    {
        Build();
        return name != null && s_prefabs.TryGetValue(name, out GameObject go) && go != null ? go : null;
    }

    public static IEnumerable<GameObject> All
    {
        get { Build(); return s_prefabs.Values.Where(p => p != null).ToList(); }
    }

    // Built on first use, and again if the container is gone.
    private static void Build()
    {
        if (s_root != null) return;
        s_prefabs.Clear();
        s_root = new GameObject("GamePrefabs");
        s_root.SetActive(false);

        Material piece = new Material(Shader.Find("Custom/Piece")) { name = "item_mat" };
        Material creature = new Material(Shader.Find("Custom/Creature")) { name = "creature_mat" };

        foreach (string vfx in new[] { "vfx_odin_despawn", "vfx_spawn", "vfx_HitSparks", "vfx_deer_hit", "vfx_deer_death" })
            Make(vfx, "effect").AddComponent<ParticleSystem>();
        foreach (string sfx in new[] { "sfx_odin_despawn", "sfx_deer_idle", "sfx_deer_alerted", "sfx_deer_hit", "sfx_deer_death" })
            Make(sfx, "effect").AddComponent<AudioSource>().clip = AudioClip.Create(sfx, 4410, 1, 44100, false);

        Sword("SwordIron", "$item_sword_iron", 35f, piece);
        Sword("SwordBlackmetal", "$item_sword_blackmetal", 70f, piece);
        Item("DeerHide", "$item_deerhide", 50);
        Item("DeerMeat", "$item_deer_meat", 20);
        Item("Coins", "$item_coins", 999);
        Item("BoneFragments", "$item_bonefragments", 50);

        BuildSkeleton(creature);
        BuildDeer(creature);

        GameObject player = Creature("Player");
        Player p = player.AddComponent<Player>();
        p.m_name = "Player";
        p.m_faction = Character.Faction.Players;
        p.m_health = 300f;
        p.m_runSpeed = 7f;
    }

    // A creature's root: on the character layer, networked, with a body and a capsule.
    private static GameObject Creature(string name)
    {
        GameObject go = Make(name, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider c = go.AddComponent<CapsuleCollider>();
        c.radius = 0.4f;
        c.height = 1.8f;
        c.center = new Vector3(0f, 0.9f, 0f);
        return go;
    }

    private static GameObject Make(string name, string layer = "Default")
    {
        GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(s_root.transform, false);
        s_prefabs[name] = go;
        return go;
    }

    private static GameObject Child(Transform parent, string name, Vector3 localPos)
    {
        GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        return go;
    }

    private static EffectList Effects(params string[] names)
        => new EffectList { m_effectPrefabs = names.Select(n => new EffectList.EffectData { m_prefab = s_prefabs[n], m_enabled = true }).ToArray() };

    private static Mesh Quad(string name, float w, float h)
    {
        return new Mesh
        {
            name = name,
            vertices = new[] { new Vector3(-w / 2, 0, 0), new Vector3(w / 2, 0, 0), new Vector3(w / 2, h, 0), new Vector3(-w / 2, h, 0) },
            uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) },
            triangles = new[] { 0, 2, 1, 0, 3, 2 },
        };
    }

    private static ItemDrop Item(string name, string label, int maxStack)
    {
        GameObject go = Make(name, "item");
        go.AddComponent<Rigidbody>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = label;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_dropPrefab = go;
        return drop;
    }

    private static void Sword(string name, string label, float slash, Material mat)
    {
        ItemDrop drop = Item(name, label, 1);
        ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
        sh.m_damages.m_slash = slash;
        sh.m_attackForce = 40f;
        sh.m_attack = new Attack { m_attackAnimation = "swing_longsword", m_attackRange = 2.2f, m_attackAngle = 90f, m_speedFactor = 0.2f };
        sh.m_hitEffect = Effects("vfx_HitSparks");
        sh.m_aiAttackRange = 2f;
        sh.m_aiAttackRangeMin = 0f;
        sh.m_aiAttackInterval = 2f;
        sh.m_aiAttackMaxAngle = 20f;

        Transform attach = Child(drop.transform, "attach", Vector3.zero).transform;
        GameObject model = Child(attach, "default", Vector3.zero);
        model.AddComponent<MeshFilter>().sharedMesh = Quad(name + "_mesh", 0.08f, 1.1f);
        model.AddComponent<MeshRenderer>().sharedMaterial = mat;
        Child(attach, "glow", new Vector3(0f, 0.6f, 0f)).AddComponent<ParticleSystem>();
    }

    private static void BuildSkeleton(Material mat)
    {
        GameObject go = Creature("Skeleton");
        Humanoid h = go.AddComponent<Humanoid>();
        h.m_name = "$enemy_skeleton";
        h.m_group = "skeletons";
        h.m_faction = Character.Faction.Undead;
        h.m_health = 40f;
        h.m_walkSpeed = 1.5f;
        h.m_runSpeed = 5f;
        h.m_turnSpeed = 300f;
        h.m_runTurnSpeed = 300f;
        h.m_defaultItems = new[] { s_prefabs["SwordIron"] };
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_viewRange = 30f;
        ai.m_viewAngle = 90f;
        ai.m_hearRange = 20f;
        ai.m_alertRange = 9999f;
        ai.m_minAttackInterval = 0f;
        go.AddComponent<ZSyncAnimation>();
        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_prefabs["BoneFragments"], m_amountMin = 1, m_amountMax = 2, m_chance = 1f });

        // The model: an animator, two skinned meshes and a Mixamo-named bone hierarchy.
        GameObject visual = Child(go.transform, "Visual", Vector3.zero);
        visual.AddComponent<Animator>();
        foreach (string part in new[] { "Skeleton_Body", "Skeleton_Armor" })
        {
            SkinnedMeshRenderer smr = Child(visual.transform, part, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = Quad(part + "_mesh", 0.6f, 1.8f);
            smr.sharedMaterial = mat;
        }
        Transform armature = Child(visual.transform, "Armature", Vector3.zero).transform;
        Transform hips = Child(armature, "Hips", new Vector3(0f, 1.0f, 0f)).transform;
        Transform spine = Child(hips, "Spine", new Vector3(0f, 0.1f, 0f)).transform;
        Transform spine1 = Child(spine, "Spine1", new Vector3(0f, 0.12f, 0f)).transform;
        Transform spine2 = Child(spine1, "Spine2", new Vector3(0f, 0.13f, 0f)).transform;
        Transform neck = Child(spine2, "Neck", new Vector3(0f, 0.2f, 0f)).transform;
        Child(neck, "Head", new Vector3(0f, 0.15f, 0f));
        foreach ((string side, float s) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Transform shoulder = Child(spine2, side + "Shoulder", new Vector3(0.08f * s, 0.1f, 0f)).transform;
            Transform arm = Child(shoulder, side + "Arm", new Vector3(0.12f * s, 0f, 0f)).transform;
            Transform fore = Child(arm, side + "ForeArm", new Vector3(0.25f * s, 0f, 0f)).transform;
            Child(fore, side + "Hand", new Vector3(0.25f * s, 0f, 0f));
            Transform upLeg = Child(hips, side + "UpLeg", new Vector3(0.1f * s, -0.05f, 0f)).transform;
            Transform leg = Child(upLeg, side + "Leg", new Vector3(0f, -0.43f, 0f)).transform;
            Child(leg, side + "Foot", new Vector3(0f, -0.42f, 0f));
        }
    }

    private static void BuildDeer(Material mat)
    {
        GameObject go = Creature("Deer");
        Character c = go.AddComponent<Character>();
        c.m_name = "$enemy_deer";
        c.m_faction = Character.Faction.AnimalsVeg;
        c.m_health = 10f;
        c.m_runSpeed = 9f;
        c.m_hitEffects = Effects("vfx_deer_hit", "sfx_deer_hit");
        c.m_deathEffects = Effects("vfx_deer_death", "sfx_deer_death");
        BaseAI ai = go.AddComponent<BaseAI>();
        ai.m_idleSound = Effects("sfx_deer_idle");
        ai.m_alertedEffects = Effects("sfx_deer_alerted");
        ai.m_idleSoundInterval = 10f;
        ai.m_idleSoundChance = 0.5f;
        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_prefabs["DeerHide"], m_amountMin = 1, m_amountMax = 1, m_chance = 1f });
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_prefabs["DeerMeat"], m_amountMin = 1, m_amountMax = 2, m_chance = 1f });
        GameObject visual = Child(go.transform, "Visual", Vector3.zero);
        visual.AddComponent<Animator>();
        SkinnedMeshRenderer smr = Child(visual.transform, "Deer_Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = Quad("Deer_mesh", 0.5f, 1.4f);
        smr.sharedMaterial = mat;
    }
}
