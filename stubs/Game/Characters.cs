// Stand-in for the game (global namespace): characters, AI and combat, plain single player.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.FormattableString;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    /// <summary>The base max health, read when the character wakes.</summary>
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 4f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_acceleration = 1f;
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor = 0.5f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public HitData.DamageModifiers m_damageModifiers;

    [NonSerialized] private float m_currentHealth;
    [NonSerialized] private float m_maxHealth;
    [NonSerialized] private bool m_dead;

    /// <summary>Stand-in extra: the living characters (a copy of the list).</summary>
    public static List<Character> GetAllCharacters() => new List<Character>(s_characters);

    protected virtual void Awake()
    {
        m_maxHealth = m_currentHealth = m_health;
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>Stand-in extra.</summary>
    public float GetHealth() => m_currentHealth;
    /// <summary>Stand-in extra.</summary>
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_dead;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * transform.lossyScale.y;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_currentHealth > m_maxHealth) m_currentHealth = m_maxHealth;
    }

    public void SetHealth(float health)
    {
        if (m_dead) return;
        m_currentHealth = Mathf.Clamp(health, 0f, m_maxHealth);
        if (m_currentHealth <= 0f) Die();
    }

    /// <summary>
    /// This stub applies the hit at once, with no blocking, dodging, stagger or push-back, even
    /// though the hit carries m_blockable, m_dodgeable and m_pushForce. The game's Character weighs
    /// these before health is taken.
    /// </summary>
    public virtual void Damage(HitData hit)
    {
        if (m_dead || hit == null) return;
        HitData.DamageTypes d = hit.m_damage;
        HitData.DamageModifiers m = m_damageModifiers;
        float total = d.m_damage + Mod(d.m_blunt, m.m_blunt) + Mod(d.m_slash, m.m_slash) + Mod(d.m_pierce, m.m_pierce)
            + Mod(d.m_chop, m.m_chop) + Mod(d.m_pickaxe, m.m_pickaxe) + Mod(d.m_fire, m.m_fire) + Mod(d.m_frost, m.m_frost)
            + Mod(d.m_lightning, m.m_lightning) + Mod(d.m_poison, m.m_poison) + Mod(d.m_spirit, m.m_spirit);
        m_currentHealth = Mathf.Max(0f, m_currentHealth - total);
        Console.WriteLine(Invariant($"[Damage] {name} took {total:F1} damage, health {m_currentHealth:F1}/{m_maxHealth:F1}"));
        Vector3 point = hit.m_point != Vector3.zero ? hit.m_point : GetCenterPoint();
        m_hitEffects?.Create(point, Quaternion.identity);

        Character attacker = hit.GetAttacker();
        BaseAI ai = GetComponent<BaseAI>();
        if (ai != null && attacker != null && attacker != this) ai.OnDamaged(attacker);

        if (m_currentHealth <= 0f) Die();
    }

    private static float Mod(float value, HitData.DamageModifier mod)
    {
        switch (mod)
        {
            case HitData.DamageModifier.Resistant: return value * 0.5f;
            case HitData.DamageModifier.VeryResistant: return value * 0.25f;
            case HitData.DamageModifier.Weak: return value * 1.5f;
            case HitData.DamageModifier.VeryWeak: return value * 2f;
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: return 0f;
            default: return value;
        }
    }

    // The game's death path: the AI's OnDeath, the drops, the death effects, then the body is removed.
    private void Die()
    {
        if (m_dead) return;
        m_dead = true;
        m_currentHealth = 0f;
        s_characters.Remove(this);
        BaseAI ai = GetComponent<BaseAI>();
        if (ai != null) ai.OnDeath();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.DropItems();
        m_deathEffects?.Create(transform.position, transform.rotation);
        Console.WriteLine($"[Death] {name} died");
        if (this is Player && this == Player.m_localPlayer) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet { }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    [NonSerialized] private ItemDrop.ItemData m_rightItem;

    // Start, not Awake: edits made to a prefab before it is instantiated are already in place.
    protected virtual void Start()
    {
        if (m_rightItem != null || m_defaultItems == null) return;
        // Only the first default item with item data is kept, as the right-hand weapon. The random
        // weapon, armor, shield and set arrays are never read here, while the game gives out and
        // equips all of them.
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null) continue;
            m_rightItem = drop.m_itemData.Clone();
            if (m_rightItem.m_dropPrefab == null) m_rightItem.m_dropPrefab = prefab;
            break;
        }
    }

    /// <summary>Stand-in extra: the right-hand weapon.</summary>
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>Stand-in extra: swings the current weapon (MonsterAI calls it).</summary>
    public bool StartAttack(Character target)
    {
        if (IsDead() || m_rightItem?.m_shared?.m_attack == null) return false;
        return m_rightItem.m_shared.m_attack.Clone().Start(this, m_rightItem);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public bool m_inInterior;

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        if (!s_players.Contains(this)) s_players.Add(this);
        // In this stub, the first Player to wake becomes the local player. The game assigns the
        // local player when it spawns one.
        if (m_localPlayer == null) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public bool InInterior() => m_inInterior;
}

public class BaseAI : MonoBehaviour
{
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;

    [NonSerialized] protected Character m_character;
    [NonSerialized] protected bool m_alerted;
    [NonSerialized] private float m_idleSoundTimer;

    /// <summary>
    /// Any two characters of different factions are foes in this stub. The game's check also weighs
    /// taming and player-versus-player.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.m_faction != b.m_faction;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    protected virtual void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        m_idleSoundTimer += Time.deltaTime;
        if (m_idleSoundInterval <= 0f || m_idleSoundTimer < m_idleSoundInterval) return;
        m_idleSoundTimer = 0f;
        if (m_idleSound != null && UnityEngine.Random.value <= m_idleSoundChance) m_idleSound.Create(transform.position, transform.rotation);
    }

    public void Alert()
    {
        if (m_alerted) return;
        m_alerted = true;
        m_alertedEffects?.Create(transform.position, transform.rotation);
    }

    // A hit alerts the AI toward the attacker.
    internal virtual void OnDamaged(Character attacker) => Alert();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_alerted = false;
    }
}

public class MonsterAI : BaseAI
{
    public float m_viewRange = 30f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 20f;
    public float m_alertRange = 9999f;
    public bool m_mistVision;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public bool m_avoidWater = true;
    public float m_minAttackInterval;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    private bool m_despawnInDay = true;

    [NonSerialized] private bool m_huntPlayer;
    [NonSerialized] private Character m_targetCreature;
    [NonSerialized] private float m_lastAttackTime = float.MinValue;
    [NonSerialized] private float m_circleTimer;
    [NonSerialized] private float m_circleUntil = float.MinValue;

    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public Character GetTargetCreature() => m_targetCreature;

    internal override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        if (m_targetCreature == null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    protected override void Update()
    {
        base.Update();
        if (m_character == null || m_character.IsDead()) return;
        // In this stub, daylight destroys the monster at once. The game's monster instead moves
        // away and then despawns.
        if (m_despawnInDay && EnvMan.instance != null && EnvMan.IsDaylight())
        {
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
            return;
        }
        float dt = Time.deltaTime;
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (!m_alerted && FindEnemy(true) != null) Alert();
        if (m_targetCreature == null && (m_huntPlayer || m_alerted)) m_targetCreature = FindEnemy(false);
        if (m_targetCreature == null) return;

        ItemDrop.ItemData weapon = (m_character as Humanoid)?.GetCurrentWeapon();
        float attackRange = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        Vector3 pos = transform.position, targetPos = m_targetCreature.transform.position;
        Vector3 toTarget = Flat(targetPos - pos);
        float dist = toTarget.magnitude;

        if (m_circleTargetInterval > 0f)
        {
            m_circleTimer += dt;
            if (m_circleTimer >= m_circleTargetInterval)
            {
                m_circleTimer = 0f;
                m_circleUntil = Time.time + m_circleTargetDuration;
            }
        }

        if (Time.time < m_circleUntil)
        {
            // Circles the target at the circle distance, facing it.
            Vector3 away = dist > 0.01f ? -toTarget / dist : -transform.forward;
            float step = m_character.m_runSpeed * dt / Mathf.Max(1f, m_circleTargetDistance);
            Vector3 around = new Vector3(away.x * Mathf.Cos(step) - away.z * Mathf.Sin(step), 0f, away.x * Mathf.Sin(step) + away.z * Mathf.Cos(step));
            MoveTo(targetPos + around * m_circleTargetDistance, 0f, dt);
            TurnToward(toTarget, dt);
            return;
        }

        TurnToward(toTarget, dt);
        if (dist > attackRange) MoveTo(targetPos, attackRange, dt);
        else if (m_character is Humanoid humanoid && weapon != null)
        {
            float interval = Mathf.Max(weapon.m_shared.m_aiAttackInterval, m_minAttackInterval);
            if (Angle(transform.forward, toTarget) <= weapon.m_shared.m_aiAttackMaxAngle && Time.time - m_lastAttackTime >= interval)
            {
                m_lastAttackTime = Time.time;
                humanoid.StartAttack(m_targetCreature);
            }
        }
    }

    // Nearest living enemy: in view (range and angle) when looking, else in view range, or any player while hunting.
    private Character FindEnemy(bool looking)
    {
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            Vector3 to = c.transform.position - transform.position;
            float dist = to.magnitude;
            bool inView = dist <= m_viewRange && (!looking || Angle(transform.forward, Flat(to)) <= m_viewAngle * 0.5f);
            if (!inView && !(!looking && m_huntPlayer && c is Player)) continue;
            if (dist < bestDist) { best = c; bestDist = dist; }
        }
        return best;
    }

    private void MoveTo(Vector3 goal, float stopDistance, float dt)
    {
        Vector3 pos = transform.position;
        Vector3 to = Flat(goal - pos);
        float dist = to.magnitude;
        if (dist <= stopDistance + 1e-4f) return;
        // This stub moves in a straight line, with no pathfinding or collisions. The game's AI
        // moves along paths from its path finder.
        pos += to / dist * Mathf.Min(m_character.m_runSpeed * dt, dist - stopDistance);
        pos.y = Physics.groundHeight(pos);
        transform.position = pos;
    }

    private void TurnToward(Vector3 dir, float dt)
    {
        if (dir.sqrMagnitude < 1e-4f) return;
        Vector3 fwd = transform.forward;
        float yaw = (float)(Math.Atan2(fwd.x, fwd.z) * 180.0 / Math.PI);
        float want = (float)(Math.Atan2(dir.x, dir.z) * 180.0 / Math.PI);
        float delta = ((want - yaw) % 360f + 540f) % 360f - 180f;
        float maxStep = m_character.m_runTurnSpeed * dt;
        yaw += Mathf.Clamp(delta, -maxStep, maxStep);
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    internal static float Angle(Vector3 a, Vector3 b)
    {
        a = Flat(a); b = Flat(b);
        if (a.sqrMagnitude < 1e-8f || b.sqrMagnitude < 1e-8f) return 0f;
        float cos = Mathf.Clamp(Vector3.Dot(a.normalized, b.normalized), -1f, 1f);
        return (float)(Math.Acos(cos) * 180.0 / Math.PI);
    }
}

[Serializable]
public class Attack
{
    private const float BodyRadius = 0.5f;

    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_speedFactor = 0.2f;

    private float m_damageMultiplier = 1f;
    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Stand-in extra: the swing; the melee hit lands at once.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character == null || weapon == null) return false;
        m_character = character;
        m_weapon = weapon;
        m_damageMultiplier = 1f;
        if (!string.IsNullOrEmpty(m_attackAnimation)) character.GetComponent<ZSyncAnimation>()?.SetTrigger(m_attackAnimation);
        DoMeleeAttack();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        if (m_character == null || m_weapon?.m_shared == null) return;
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        Vector3 origin = m_character.GetCenterPoint();
        foreach (Character target in Character.GetAllCharacters())
        {
            if (target == null || target == m_character || target.IsDead() || !BaseAI.IsEnemy(m_character, target)) continue;
            Vector3 to = target.GetCenterPoint() - origin;
            if (to.magnitude - BodyRadius > m_attackRange) continue;
            if (MonsterAI.Angle(m_character.transform.forward, to) > m_attackAngle * 0.5f) continue;
            HitData hit = new HitData();
            hit.m_damage = shared.m_damages;
            hit.m_damage.Modify(m_damageMultiplier);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = to.normalized;
            hit.m_pushForce = shared.m_attackForce;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.SetAttacker(m_character);
            target.Damage(hit);
            shared.m_hitEffect?.Create(hit.m_point, Quaternion.identity);
        }
    }
}

[Serializable]
public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        /// <summary>Multiplies every damage type.</summary>
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public bool m_blockable;
    public bool m_dodgeable;
    public Collider m_hitCollider;
    [NonSerialized] private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    /// <summary>Stand-in extra.</summary>
    public Character GetAttacker() => m_attacker;
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_useDurability = true;
            public HitData.DamageTypes m_damages;
            public float m_attackForce = 30f;
            public Attack m_attack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiPrioritized;
        }

        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>Stand-in extra: a copy that shares the SharedData, as an equipped item does.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    /// <summary>Stand-in extra: rolls the drops and spawns them by the body (the death path calls it).</summary>
    public void DropItems()
    {
        if (m_drops == null) return;
        foreach (Drop d in m_drops)
        {
            // m_onePerPlayer and m_levelMultiplier are never read, so drops do not scale with the
            // creature's level as they do in the game.
            if (d == null || d.m_prefab == null || d.m_chance <= 0f || UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (amount <= 0) continue;
            Vector3 pos = transform.position + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0.5f, UnityEngine.Random.Range(-0.5f, 0.5f));
            GameObject item = Instantiate(d.m_prefab, pos, Quaternion.identity);
            ItemDrop itemDrop = item.GetComponent<ItemDrop>();
            if (itemDrop != null) itemDrop.m_itemData.m_stack = amount;
            Console.WriteLine($"[Drop] {name} dropped {amount} x {d.m_prefab.name}");
        }
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnerID = default)
    {
        var created = new List<GameObject>();
        if (m_effectPrefabs == null) return created.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale = go.transform.localScale * scale;
            Console.WriteLine($"[Effect] {e.m_prefab.name} at {basePos}");
            foreach (AudioSource audio in go.GetComponentsInChildren<AudioSource>()) audio.Play();
            UnityEngine.Object.Destroy(go, 3f);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    [NonSerialized] private float m_maxHealth;
    [NonSerialized] private bool m_broken;

    private void Awake() => m_maxHealth = m_health;

    public void Damage(HitData hit)
    {
        if (m_broken || hit == null) return;
        // This stub sums the raw damage with no resistances or tool tier. The game's Destructible
        // applies its own damage modifiers and a minimum tool tier.
        float total = hit.m_damage.GetTotalDamage();
        m_health = Mathf.Max(0f, m_health - total);
        Console.WriteLine(Invariant($"[Damage] {name} took {total:F1} damage, health {m_health:F1}/{m_maxHealth:F1}"));
        if (m_health > 0f) return;
        m_broken = true;
        Console.WriteLine($"[Death] {name} died");
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name)
    {
        Animator animator = GetComponentInChildren<Animator>(true);
        if (animator != null) animator.SetTrigger(name);
    }
}
