// Stand-in for the game the plug-in is loaded into (global namespace): characters with health,
// stamina, eitr, factions, status effects and a network view whose RPCs are delivered at once on
// this one machine; attacks that run on the animation clock and strike what stands in front;
// damage handled by the victim's owner; the camera, the console, and the content the plug-in
// looks up by name, registered as blank placeholders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same from run to run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    private static long s_next;
    private readonly long m_id;

    private ZDOID(long id) => m_id = id;

    public static ZDOID None => default;

    internal static ZDOID Next() => new ZDOID(++s_next);

    public bool Equals(ZDOID other) => m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_id.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class ZDOVars
{
    public static readonly string s_rightItem = "RightItem";
    public static readonly string s_leftItem = "LeftItem";
}

/// <summary>The shared data of a networked object, read and written by name.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    internal ZDO(ZDOID uid) => m_uid = uid;

    public ZDOID m_uid { get; }

    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out object v) && v is long l ? l : defaultValue;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>This machine hosts the world (a solo game is its own host).</summary>
    public bool m_isServer = true;

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;

    /// <summary>The network clock, which on the host is its own clock.</summary>
    public double GetTimeSeconds() => Time.time;
}

/// <summary>A networked object. There is one machine here, so it owns every object and each RPC
/// reaches its handler at once.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    internal const long LocalPeer = 1L;

    public static bool m_forceDisableInit;

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit)
        {
            return;
        }
        m_zdo = new ZDO(ZDOID.Next());
        ZNetScene.s_instances[m_zdo.m_uid] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null)
        {
            ZNetScene.s_instances.Remove(m_zdo.m_uid);
        }
    }

    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Every valid view counts as owned; in the game only the peer holding the object's ownership
    /// is the owner, so owner-only code here runs for every object.
    /// </summary>
    public bool IsOwner() => IsValid();
    public ZDO GetZDO() => m_zdo;

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    /// <summary>Calls the owner's handler.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(LocalPeer, method, parameters);

    /// <summary>Calls the handler on the given peer, or on every peer; all are this machine.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method, out Delegate f))
        {
            // The handler always receives LocalPeer as sender, whatever the target; in the game it
            // receives the calling peer's id.
            f.DynamicInvoke(new object[] { LocalPeer }.Concat(parameters).ToArray());
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    internal static readonly Dictionary<ZDOID, ZNetView> s_instances = new Dictionary<ZDOID, ZNetView>();

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_prefabs.Add(Content.Prefab("vfx_odin_despawn"));
        m_prefabs.Add(Content.Prefab("sfx_Potion_frostresist_Start"));
        GameObject dodge = Content.Prefab("sfx_perfect_dodge");
        dodge.AddComponent<AudioSource>().outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        m_prefabs.Add(dodge);
        GameObject frostHit = Content.Prefab("vfx_frostarrow_hit");
        m_prefabs.Add(frostHit);
        GameObject arrow = Content.Prefab("bow_projectile_frost");
        arrow.AddComponent<Projectile>().m_hitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = frostHit } };
        m_prefabs.Add(arrow);
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);

    public GameObject FindInstance(ZDOID id) => s_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
        m_items.Add(Content.Weapon("KnifeSkollAndHati", "$item_knife_skollandhati", Skills.SkillType.Knives, 20f, 0f, 10f, "knife_secondary"));
        m_items.Add(Content.Weapon("AxeJotunBane", "$item_axe_jotunbane", Skills.SkillType.Axes, 30f, 20f, 3f, "axe_secondary"));
        m_items.Add(Content.Weapon("SwordMistwalker", "$item_sword_mistwalker", Skills.SkillType.Swords, 40f, 0f, 3f, "sword_secondary"));
        m_items.Add(Content.Weapon("KnifeFlint", "$item_knife_flint", Skills.SkillType.Knives, 10f, 0f, 3f, "knife_secondary"));
        SE_Poison poison = ScriptableObject.CreateInstance<SE_Poison>();
        poison.name = "Poison";
        poison.m_ttl = 5f;
        m_StatusEffects.Add(poison);
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

/// <summary>The game's content that the plug-in looks up, as blank placeholders.</summary>
internal static class Content
{
    internal static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        return prefab;
    }

    internal static GameObject Weapon(string prefabName, string name, Skills.SkillType skill, float blunt, float poison, float backstab,
        string secondaryAnimation)
    {
        GameObject prefab = Prefab(prefabName);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = name;
        shared.m_description = name + "_description";
        shared.m_skillType = skill;
        shared.m_damages = new HitData.DamageTypes { m_blunt = blunt, m_poison = poison };
        shared.m_backstabBonus = backstab;
        shared.m_attack = new Attack { m_attackAnimation = secondaryAnimation.Replace("secondary", "attack") };
        shared.m_secondaryAttack = new Attack { m_attackAnimation = secondaryAnimation, m_attackStamina = 30f };
        drop.m_itemData.m_dropPrefab = prefab;
        return prefab;
    }
}

public class Projectile : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Axes }
}

public static class BaseAI
{
    /// <summary>
    /// Any two different factions are enemies here; the game's rule also weighs tamed creatures and
    /// exceptions between particular factions.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a != b && a.m_faction != b.m_faction;
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Poisoned }
    public enum DamageModifier { Normal, Resistant, Weak, Immune }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public bool m_dodgeable;
    public float m_backstabBonus = 1f;
    public ZDOID m_attacker;

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_frost;
        public float m_poison;

        public float GetTotalDamage() => m_blunt + m_frost + m_poison;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_frost *= multiplier;
            m_poison *= multiplier;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_frost;
        public DamageModifier m_poison;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker() => ZNetScene.instance?.FindInstance(m_attacker)?.GetComponent<Character>();

    /// <summary>Scales each damage type by the victim's modifier for it; the modifier returned is
    /// that of the largest part.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        float largest = m_damage.m_blunt;
        significantModifier = modifiers.m_blunt;
        m_damage.m_blunt *= Factor(modifiers.m_blunt);
        if (m_damage.m_frost > largest)
        {
            largest = m_damage.m_frost;
            significantModifier = modifiers.m_frost;
        }
        m_damage.m_frost *= Factor(modifiers.m_frost);
        if (m_damage.m_poison > largest)
        {
            significantModifier = modifiers.m_poison;
        }
        m_damage.m_poison *= Factor(modifiers.m_poison);
    }

    private static float Factor(DamageModifier modifier) =>
        modifier == DamageModifier.Resistant ? 0.5f : modifier == DamageModifier.Weak ? 1.5f : modifier == DamageModifier.Immune ? 0f : 1f;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public bool m_cooldownIcon;
    public float m_ttl;
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    public float GetRemaningTime() => m_ttl - m_time;
    public void ResetTime() => m_time = 0f;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    internal StatusEffect CloneFor(Character character)
    {
        StatusEffect copy = (StatusEffect)MemberwiseClone();
        copy.m_character = character;
        copy.m_time = 0f;
        return copy;
    }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
}

/// <summary>Deals its pool of damage in even ticks until the pool is spent or its time is up.</summary>
public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    private float m_damageLeft;
    private float m_damagePerHit;
    private float m_timer;

    /// <summary>A stronger dose replaces the running one and starts its time again.</summary>
    public void AddDamage(float damage)
    {
        // The effect keeps its fixed m_ttl here, while in the game a larger dose also lengthens
        // the poison. With the 5-second time and 1-second interval set in ObjectDB, a dose of 20
        // becomes 5 ticks of 4.
        if (damage < m_damageLeft)
        {
            return;
        }
        m_damageLeft = damage;
        m_damagePerHit = damage / Mathf.Max(1, (int)(m_ttl / m_damageInterval));
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_damageLeft <= 0f)
        {
            return;
        }
        m_timer -= m_damageInterval;
        HitData hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Poisoned };
        hit.m_damage.m_poison = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= hit.m_damage.m_poison;
        m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }
}

/// <summary>A character's status effects, by name hash; they tick each frame and end when their
/// time is up.</summary>
public class SEMan
{
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1) =>
        AddStatusEffect(ObjectDB.instance?.GetStatusEffect(nameHash), resetTime, itemLevel, skillLevel, variant);

    /// <summary>
    /// itemLevel, skillLevel and variant are ignored here, unlike the game, which passes them on to
    /// the effect.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (statusEffect == null || m_character.IsDead())
        {
            return null;
        }
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime)
            {
                running.ResetTime();
            }
            return running;
        }
        StatusEffect added = statusEffect.CloneFor(m_character);
        m_statusEffects.Add(added);
        return added;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);
    /// <summary>
    /// quiet is ignored here.
    /// </summary>
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && m_statusEffects.Remove(se);

    internal void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_statusEffects.Remove(effect);
            }
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public Sprite m_icon = new Sprite();
        public Skills.SkillType m_skillType;
        public HitData.DamageTypes m_damages;
        public float m_backstabBonus = 1f;
        public Attack m_attack = new Attack();
        public Attack m_secondaryAttack = new Attack();
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icon;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        /// <summary>The description, then the stats block.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            HitData.DamageTypes damage = item.GetDamage();
            // Only the description and three stats are shown; the game's tooltip lists far more
            // and is localized.
            return item.m_shared.m_description + $"\n\nBlunt: {damage.m_blunt:0}" +
                (damage.m_frost > 0f ? $"\nFrost: {damage.m_frost:0}" : "") +
                (damage.m_poison > 0f ? $"\nPoison: {damage.m_poison:0}" : "") +
                $"\nBackstab: {item.m_shared.m_backstabBonus:0.#}x";
        }
    }
}

/// <summary>A swing on the animation clock: its clip event sets the speed as it starts, it
/// triggers at its hit point, and it stops at its end.</summary>
public class Attack
{
    private const float HitPoint = 0.5f;
    private const float ClipLength = 1f;
    private const float FrontAngle = 60f;

    public string m_attackAnimation = "";
    public float m_attackStamina = 15f;
    public float m_attackRange = 2f;
    public float m_maxYAngle = 45f;
    public bool m_hitTerrain = true;

    private Humanoid m_character;
    private ZSyncAnimation m_zanim;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_started, m_triggered, m_done;

    internal Attack Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        Attack attack = (Attack)MemberwiseClone();
        attack.m_character = character;
        attack.m_weapon = weapon;
        attack.m_zanim = character.GetComponent<ZSyncAnimation>();
        return attack;
    }

    public ItemDrop.ItemData GetWeapon() => m_weapon;
    public bool IsDone() => m_done;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        if (m_done)
        {
            return;
        }
        if (!m_started)
        {
            m_started = true;
            m_character.GetVisual().SendMessage("Speed", 1f);
        }
        m_time += dt * m_zanim.Speed;
        if (!m_triggered && m_time >= HitPoint)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        if (m_time >= ClipLength)
        {
            Stop();
        }
    }

    /// <summary>Strikes every other living character in front within range and pitch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        Vector3 origin = m_character.GetCenterPoint();
        // Targets are picked by distance and angle from the list of all characters, not by the
        // physics sweep the game casts along the swing.
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            Vector3 to = target.GetCenterPoint() - origin;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (target == m_character || target.IsDead() || to.magnitude - target.GetRadius() > m_attackRange ||
                Vector3.Angle(m_character.transform.forward, flat) > FrontAngle || Vector3.Angle(flat, to) > m_maxYAngle)
            {
                continue;
            }
            HitData hit = new HitData
            {
                m_damage = m_weapon.GetDamage(),
                m_point = target.GetCenterPoint(),
                m_dir = to.normalized,
                m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
                m_skill = m_weapon.m_shared.m_skillType,
                m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
            };
            hit.SetAttacker(m_character);
            target.Damage(hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop() => m_done = true;
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();

    internal float Speed => m_animator.speed;

    public void SetSpeed(float speed) => m_animator.speed = speed;
}

/// <summary>Receives the animation clips' events on the character's visual.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Speed(float speedScale) => m_animator.speed = speedScale;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAnimatorMove()
    {
        // The placeholder clips carry no root motion to apply.
    }
}

public class VisEquipment : MonoBehaviour
{
    private GameObject m_rightItemInstance;

    public float SnowLevel { get; set; }

    internal void SetRightItem(GameObject prefab)
    {
        Destroy(m_rightItemInstance);
        m_rightItemInstance = prefab != null ? Instantiate(prefab, transform.position, transform.rotation) : null;
        m_rightItemInstance?.transform.SetParent(transform, true);
        m_rightItemInstance?.SetActive(true);
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public float m_health = 100f;
    public bool m_flying;
    public HitData.DamageModifiers m_damageModifiers;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected Vector3 m_lookDir = Vector3.forward;
    // The height a fall began at; the stand-in has no falls to punish.
#pragma warning disable CS0169
    private float m_maxAirAltitude;
#pragma warning restore CS0169

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    private void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate() => m_seman.Update(Time.deltaTime);

    public static List<Character> GetAllCharacters() => s_characters;

    public GameObject GetVisual() => transform.m_children.Select(c => c.gameObject).FirstOrDefault(o => o.GetComponent<CharacterAnimEvent>() != null);
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public float GetRadius() => GetCollider()?.radius ?? 0.5f;
    public Vector3 GetCenterPoint() => transform.position + (GetCollider()?.center ?? Vector3.up);
    public Vector3 GetEyePoint() => transform.position + Vector3.up * ((GetCollider()?.height ?? 2f) * 0.9f);
    public Vector3 GetLookDir() => m_lookDir;
    public float GetHealth() => m_health;
    public bool IsDead() => m_health <= 0f;
    public bool IsPlayer() => this is Player;
    public bool IsFlying() => m_flying;
    public virtual bool InAttack() => false;
    /// <summary>
    /// These states always answer false here, so dodges, knockbacks, staggers and minor actions
    /// never block anything; in the game they follow the character's state.
    /// </summary>
    public bool InDodge() => false;
    public bool CanMove() => !IsDead();
    public bool IsKnockedBack() => false;
    public bool IsStaggering() => false;
    public bool InMinorAction() => false;
    /// <summary>
    /// The weak spot is ignored here, whereas the game can give a weak spot its own modifiers.
    /// </summary>
    public HitData.DamageModifiers GetDamageModifiers(Collider weakSpot) => m_damageModifiers;
    public void SetLookDir(Vector3 dir, float transitionTime) => m_lookDir = dir.normalized;

    internal virtual bool HaveStamina(float amount) => true;
    internal virtual void UseStamina(float amount)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        // Adds upward speed with no check of ground contact or stamina, both of which the game's
        // jump makes.
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.linearVelocity += Vector3.up * 8f;
        }
    }

    /// <summary>Sends the hit to the victim's owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    /// <summary>The owner's handling of a hit: the backstab bonus when the victim faces away from
    /// the blow, resistances, health, and the hit's poison into the poison effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead())
        {
            return;
        }
        // Every hit from behind gets the bonus here; the game also needs an unalerted victim and
        // allows a backstab only once every few minutes per victim.
        if (hit.m_backstabBonus > 1f && Vector3.Angle(hit.m_dir, transform.forward) < 90f)
        {
            hit.m_damage.Modify(hit.m_backstabBonus);
        }
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier modifier);
        float poison = hit.m_damage.m_poison;
        hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true, modifier);
        if (poison > 0f)
        {
            AddPoisonDamage(poison, -1);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        // Health only drops, floored at 0; no death handling follows, so a dead character stays in
        // the world and in the character list, unlike the game.
        if (!IsDead())
        {
            m_health = Mathf.Max(0f, m_health - hit.m_damage.GetTotalDamage());
        }
    }

    /// <summary>The game's poison application: a stronger dose replaces the running poison.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPoisonDamage(float damage, short variant)
    {
        SE_Poison poison = m_seman.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison ??
            m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, false, 0, 0f, variant) as SE_Poison;
        poison?.AddDamage(damage);
    }
}

public class Humanoid : Character
{
    private Attack m_currentAttack;
    private ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public override bool InAttack() => m_currentAttack != null;

    /// <summary>Wields the item and records it in the networked data.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        m_nview.GetZDO().Set(ZDOVars.s_rightItem, item.m_dropPrefab.name.GetStableHashCode());
        GetComponent<VisEquipment>()?.SetRightItem(item.m_dropPrefab);
    }

    /// <summary>Starts the weapon's primary or secondary attack, unless busy or short of the
    /// attack's stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || IsDead())
        {
            return false;
        }
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (!HaveStamina(attack.m_attackStamina))
        {
            return false;
        }
        UseStamina(attack.m_attackStamina);
        m_currentAttack = attack.Start(this, weapon);
        return true;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        m_currentAttack?.Update(Time.deltaTime);
        if (m_currentAttack != null && m_currentAttack.IsDone())
        {
            m_currentAttack = null;
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_maxStamina = 100f;
    public float m_staminaRegen = 20f;
    public float m_stamina = 100f;
    public float m_eitr = 100f;
    public float m_maxEitr = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() => base.Awake();

    public float GetMaxEitr() => m_maxEitr;
    public bool HaveEitr(float amount) => m_eitr >= amount;
    public void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    internal override bool HaveStamina(float amount) => m_stamina >= amount;
    internal override void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);

    /// <summary>Turns the look by the mouse movement and the body with it, every frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        // Only the yaw (x) is used; the game also pitches the look by the y movement.
        m_lookDir = Quaternion.Euler(0f, mouseLook.x, 0f) * m_lookDir;
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 1e-4f)
        {
            transform.rotation = Quaternion.LookRotation(flat);
        }
    }

    private void Update()
    {
        // Stamina refills continuously at 20 per second; the game waits a short delay after
        // stamina is used before regrowing it.
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.deltaTime);
        if (this == m_localPlayer)
        {
            SetMouseLook(Vector2.zero);
        }
    }
}

/// <summary>Follows the local player from behind along the look direction.</summary>
public class GameCamera : MonoBehaviour
{
    private const float Distance = 2.5f;

    public static GameCamera instance;

    public float m_fov = 65f;
    private Camera m_camera;
    private Camera m_skyCamera;

    private void Awake()
    {
        instance = this;
        m_camera = gameObject.AddComponent<Camera>();
        GameObject sky = new GameObject("SkyCamera");
        sky.transform.SetParent(transform, false);
        m_skyCamera = sky.AddComponent<Camera>();
    }

    /// <summary>
    /// Always false here, so free-fly camera mode never occurs.
    /// </summary>
    public static bool InFreeFly() => false;

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        m_camera.fieldOfView = m_fov;
        m_skyCamera.fieldOfView = m_fov;
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            Vector3 look = player.GetLookDir();
            transform.SetPositionAndRotation(player.GetEyePoint() - look * Distance, Quaternion.LookRotation(look));
        }
    }
}

/// <summary>The in-game console: runs a typed command and keeps the lines it prints.</summary>
public class Terminal : MonoBehaviour
{
    /// <summary>
    /// Commands are plain delegates keyed by their first word; the game keeps command objects that
    /// also carry descriptions and cheat flags.
    /// </summary>
    internal static readonly Dictionary<string, Action<string[], Terminal>> s_commands = new Dictionary<string, Action<string[], Terminal>>();

    public readonly List<string> m_lines = new List<string>();

    public void AddString(string text) => m_lines.Add(text);

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }
        if (s_commands.TryGetValue(words[0], out Action<string[], Terminal> run))
        {
            run(words.Skip(1).ToArray(), this);
        }
        else
        {
            AddString("Unknown command " + words[0]);
        }
    }
}
