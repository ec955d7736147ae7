/*
 * Stand-in for the game's own network and world types, which are not served: ZDO data objects with
 * an owning peer, ZNetView with RPCs delivered on the owner's peer, the network clock, the scene's
 * prefabs and instances, flat terrain, the day cycle, the item database, items, hits, attacks,
 * effect lists and effect areas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public readonly struct ZDOID(long userID, uint id) : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public long UserID { get; } = userID;
    public uint ID { get; } = id;

    public bool IsNone() => this == None;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

/// <summary>
/// A networked object's data: values by key hash, and the peer that owns it and may write it.
/// </summary>
public sealed class ZDO(ZDOID uid, long owner)
{
    readonly Dictionary<int, object> values = new();
    long owner = owner;

    public ZDOID m_uid = uid;

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public bool IsOwner() => owner == ZNet.instance.GetUID();
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;

    T Get<T>(int key, T defaultValue) => values.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;

    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0) => Get(key, defaultValue);
    public Vector3 GetVec3(int key, Vector3 defaultValue) => Get(key, defaultValue);
    public ZDOID GetZDOID(KeyValuePair<int, int> key) => new(Get(key.Key, 0L), (uint)Get(key.Value, 0L));

    public void Set(int key, int value) => values[key] = value;
    public void Set(int key, long value) => values[key] = value;
    public void Set(int key, Vector3 value) => values[key] = value;

    public void Set(KeyValuePair<int, int> key, ZDOID id)
    {
        values[key.Key] = id.UserID;
        values[key.Value] = (long)id.ID;
    }
}

/// <summary>
/// The network clock and the peer whose code runs now. Both peers live in this one process.
/// </summary>
public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    long uid = Game.LocalPeer;

    public double m_netTime;

    void Awake() => instance = this;

    public long GetUID() => uid;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new((long)(m_netTime * TimeSpan.TicksPerSecond));

    /// <summary>
    /// Runs the action on the given peer, as that peer's own game would.
    /// </summary>
    public void AsPeer(long peer, Action action)
    {
        var previous = uid;
        uid = peer;
        try { action(); }
        finally { uid = previous; }
    }
}

public sealed class ZNetView : MonoBehaviour
{
    static uint next;
    readonly Dictionary<string, Action<long, object[]>> functions = new();
    ZDO zdo;

    void Awake()
    {
        zdo = new ZDO(new ZDOID(ZNet.instance.GetUID(), ++next), ZNet.instance.GetUID());
        ZNetScene.instance.instances[zdo.m_uid] = this;
    }

    void OnDestroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.instances.Remove(zdo.m_uid);
        zdo = null;
    }

    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => zdo != null && zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> function) =>
        functions[name] = (sender, parameters) => function(sender, (T)parameters[0]);

    public void Register<T1, T2>(string name, Action<long, T1, T2> function) =>
        functions[name] = (sender, parameters) => function(sender, (T1)parameters[0], (T2)parameters[1]);

    /// <summary>
    /// Delivers the call on the peer that owns the ZDO, with the calling peer as its sender.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (zdo == null || !functions.TryGetValue(method, out var function)) return;
        var sender = ZNet.instance.GetUID();
        ZNet.instance.AsPeer(zdo.GetOwner(), () => function(sender, parameters));
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<ZDOID, ZNetView> instances = new();

    public List<GameObject> m_prefabs = new();

    void Awake() => instance = this;

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(prefab => prefab.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out var view) && view ? view.gameObject : null;
}

/// <summary>
/// Flat ground at height 0, raised by the top of any box standing there. This world has no lava.
/// </summary>
public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    void Awake() => instance = this;

    public float GetSolidHeight(Vector3 point) => BoxCollider.All
        .Where(box => box && box.Contains(new Vector3(point.x, box.transform.position.y, point.z)))
        .Select(box => box.transform.position.y + box.size.y / 2).DefaultIfEmpty(0).Max();

    public bool IsLava(Vector3 point) => false;
}

/// <summary>
/// The day cycle, read from the network clock: each day lasts m_dayLengthSec seconds.
/// </summary>
public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200;

    void Awake() => instance = this;

    public int GetDay() => (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);

    public float GetDayFraction() => (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new();

    void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public sealed class ItemData
    {
        public SharedData m_shared = new();
        public float m_lastAttackTime;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetBaseBlockPower() => m_shared.m_blockPower;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public enum ItemType { None, OneHandedWeapon, TwoHandedWeapon, Bow, Shield }

        public enum AiTarget { Enemy, FriendHurt, Friend }

        public sealed class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Attack m_attack = new();
            public HitData.DamageTypes m_damages;
            public float m_blockPower;
            public float m_timedBlockBonus = 1.5f;
            public bool m_useDurability = true;
            public EffectList m_blockEffect = new();
            public AiTarget m_aiTargetType;
            public float m_aiAttackRange = 2;
            public float m_aiAttackInterval = 2;
        }
    }
}

public sealed class HitData
{
    public DamageTypes m_damage;
    public bool m_blockable = true;
    public bool m_ranged;
    public Vector3 m_dir;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalDamage();

    public Character GetAttacker()
    {
        var found = ZNetScene.instance.FindInstance(m_attacker);
        return found ? found.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Takes the block power off the blockable damage, spread over its kinds.
    /// </summary>
    public void BlockDamage(float power)
    {
        var total = GetTotalBlockableDamage();
        if (total > 0) m_damage.Modify(Math.Max(0, total - power) / total);
    }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce;

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
        }
    }
}

public sealed class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, Special }

    public AttackType m_attackType;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10;
    public float m_projectileVelMin = 2;
    public float m_launchAngle;
    public float m_projectileAccuracy = 10;
    public float m_damageMultiplier = 1;
    public string m_chargeAnimationBool = "";

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// Lands the attack: a melee swing hits the target when it is within the weapon's reach and in
    /// front, a projectile flies to it and hits it as a ranged hit.
    /// </summary>
    internal void Hit(Humanoid attacker, ItemDrop.ItemData weapon, Character target)
    {
        if (!target || target.IsDead()) return;
        var toTarget = target.transform.position - attacker.transform.position;
        toTarget.y = 0;
        var projectile = m_attackType == AttackType.Projectile;
        if (!projectile && (toTarget.magnitude > weapon.m_shared.m_aiAttackRange + target.GetRadius() + 0.5f
                            || Vector3.Dot(attacker.transform.forward, toTarget.normalized) < 0.5f)) return;
        var hit = new HitData
        {
            m_damage = weapon.GetDamage(), m_ranged = projectile, m_dir = toTarget.normalized,
            m_attacker = attacker.GetZDOID(),
        };
        hit.m_damage.Modify(m_damageMultiplier);
        target.Damage(hit);
    }
}

public sealed class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => m_effectPrefabs.Any(effect => effect.m_enabled && effect.m_prefab);

    /// <summary>
    /// Places a copy of each enabled effect prefab, named as Unity names clones.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) => m_effectPrefabs
        .Where(effect => effect.m_enabled && effect.m_prefab).Select(effect =>
        {
            var created = new GameObject(effect.m_prefab.name + "(Clone)");
            created.transform.position = basePos;
            created.transform.rotation = baseRot;
            return created;
        }).ToArray();

    public sealed class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public sealed class EffectArea : MonoBehaviour
{
    static readonly List<EffectArea> all = new();

    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, NoMonsters = 8 }

    public Type m_type;
    public float m_radius = 10;

    void Awake() => all.Add(this);
    void OnDestroy() => all.Remove(this);

    public static bool IsPointInsideNoMonsterArea(Vector3 point) => all.Any(area => area
        && (area.m_type & Type.NoMonsters) != 0 && (point - area.transform.position).magnitude <= area.m_radius);
}
