/*
 * Stand-in for the game's own character types, which are not served: Character with health,
 * damage, staggering and movement; Humanoid with equipped items, weapon attacks and blocking; the
 * Player with bow draws; BaseAI and MonsterAI, which pick the nearest visible enemy, alert, close
 * in and attack; and the animation helpers. Patched methods are NoInlining, so the JIT cannot
 * inline them past a patch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    static readonly List<Character> characters = new();

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public bool m_tamed;
    public bool m_flying;
    public bool m_aiSkipTarget;
    public bool m_staggerWhenBlocked = true;
    public float m_health = 100;
    public float m_walkSpeed = 2;
    public float m_runSpeed = 6;
    public float m_radius = 0.5f;

    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir;
    protected bool m_run;
    protected bool m_blocking;
    float health, maxHealth, staggerTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponent<Animator>();
        health = maxHealth = m_health;
        characters.Add(this);
        m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    void OnDestroy() => characters.Remove(this);

    public static List<Character> GetAllCharacters() => characters;

    /// <summary>
    /// Sends the hit to the peer that owns this character.
    /// </summary>
    public void Damage(HitData hit) => m_nview.InvokeRPC("Damage", hit);

    /// <summary>
    /// A blocking humanoid hit by an attacker tries to block; what the block leaves is taken off
    /// the health.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        var attacker = hit.GetAttacker();
        if (this is Humanoid humanoid && IsBlocking() && attacker) humanoid.BlockAttack(hit, attacker);
        var damage = hit.GetTotalDamage();
        if (damage <= 0) return;
        health = System.Math.Max(0, health - damage);
        if (GetBaseAI() is { } ai) ai.OnDamaged(attacker);
    }

    internal long GetOwner() => m_nview.GetZDO().GetOwner();

    /// <summary>
    /// One frame of this character, run on its owner's peer: its AI, its own updates, then the
    /// move it was given and the direction it looks in.
    /// </summary>
    internal void Tick(float dt)
    {
        if (!IsOwner()) return;
        staggerTimer -= dt;
        if (IsDead()) return;
        if (GetBaseAI() is MonsterAI ai) ai.UpdateAI(dt);
        CustomFixedUpdate(dt);
        if (m_moveDir != Vector3.zero && CanMove() && !InAttack())
            transform.position += m_moveDir.normalized * (m_run ? m_runSpeed : m_walkSpeed) * dt;
        if (m_lookDir != Vector3.zero) transform.rotation = Quaternion.LookRotation(m_lookDir);
        if (GetComponent<CharacterAnimEvent>() is { } animation) animation.CustomFixedUpdate(dt);
    }

    protected virtual void CustomFixedUpdate(float dt) { }

    public bool IsOwner() => m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Faction GetFaction() => m_faction;
    public string GetHoverName() => m_name;
    public float GetRadius() => m_radius;
    public float GetHealth() => health;
    public float GetMaxHealth() => maxHealth;
    public float GetHealthPercentage() => health / maxHealth;

    /// <summary>
    /// A character at full health stays at full health.
    /// </summary>
    public void SetMaxHealth(float value)
    {
        if (health >= maxHealth || health > value) health = value;
        maxHealth = value;
    }

    public bool IsDead() => health <= 0;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public bool IsFlying() => m_flying;
    public bool IsOnGround() => transform.position.y <= ZoneSystem.instance.GetSolidHeight(transform.position) + 0.05f;
    public bool InWater() => false;
    public bool InLava() => ZoneSystem.instance.IsLava(transform.position);
    public bool AboveOrInLava() => InLava();
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public virtual bool InGhostMode() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool InAttack() => false;
    public bool InDodge() => false;
    public bool InMinorAction() => false;
    public bool IsKnockedBack() => false;
    public bool IsStaggering() => staggerTimer > 0;
    public bool CanMove() => !IsStaggering() && !IsDead();
    public virtual bool IsBlocking() => m_blocking;

    public void Stagger(Vector3 forceDirection) => staggerTimer = 1;
    public void SetLookDir(Vector3 dir) => m_lookDir = new Vector3(dir.x, 0, dir.z).normalized;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public EffectList m_perfectBlockEffect = new();

    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected float m_attackDrawTime;
    /// <summary>
    /// Seconds since the block was raised, or -1 while not blocking.
    /// </summary>
    protected float m_blockTimer = -1;
    const float ParryWindow = 0.25f;
    float timeSinceLastAttack = 1000, attackProgress;
    bool attackLanded;
    Character attackTarget;

    /// <summary>
    /// Equips a copy of each default item, as a new creature takes them up.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        foreach (var item in m_defaultItems) EquipItem(item.GetComponent<ItemDrop>().m_itemData.Clone());
    }

    public ItemDrop.ItemData LeftItem => m_leftItem;

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        else m_rightItem = item;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public float GetTimeSinceLastAttack() => timeSinceLastAttack;
    public override bool InAttack() => m_currentAttack != null;
    public bool IsDrawingBow() => m_attackDrawTime > 0;

    /// <summary>
    /// Starts a copy of the current weapon's attack on the target; UpdateAttack lands it halfway
    /// through.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || !CanMove()) return false;
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        m_currentAttackIsSecondary = secondaryAttack;
        weapon.m_lastAttackTime = Time.time;
        timeSinceLastAttack = attackProgress = 0;
        attackLanded = false;
        attackTarget = target;
        return true;
    }

    protected override void CustomFixedUpdate(float dt)
    {
        UpdateAttack(dt);
        UpdateBlock(dt);
    }

    /// <summary>
    /// An attack takes a second, or less while the animator runs faster.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateAttack(float dt)
    {
        timeSinceLastAttack += dt;
        if (m_currentAttack == null) return;
        attackProgress += dt * m_animator.speed;
        if (!attackLanded && attackProgress >= 0.5f)
        {
            attackLanded = true;
            m_currentAttack.Hit(this, GetCurrentWeapon(), attackTarget);
        }
        if (attackProgress >= 1) m_currentAttack = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlock(float dt) => m_blockTimer = m_blocking ? m_blockTimer < 0 ? 0 : m_blockTimer + dt : -1;

    /// <summary>
    /// Blocks with the current blocker: inside the parry window its power is raised by the timed
    /// block bonus, the perfect-block effect plays and an attacker that can be staggered is. What
    /// the power cannot hold staggers the blocker.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        var blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        var parry = m_blockTimer >= 0 && m_blockTimer < ParryWindow;
        var power = blocker.GetBaseBlockPower() * (parry ? blocker.m_shared.m_timedBlockBonus : 1);
        var damage = hit.GetTotalBlockableDamage();
        hit.BlockDamage(power);
        (parry ? m_perfectBlockEffect : blocker.m_shared.m_blockEffect).Create(transform.position, transform.rotation);
        if (parry && attacker.m_staggerWhenBlocked) attacker.Stagger(hit.m_dir);
        if (damage > power) Stagger(-hit.m_dir);
        return true;
    }
}

public sealed class Player : Humanoid
{
    /// <summary>
    /// The player's input: holding the attack button, moving in ghost mode or debug flying.
    /// </summary>
    public bool m_attackHold;
    public bool m_ghostMode;
    public bool m_debugFly;

    public override bool InGhostMode() => m_ghostMode;
    public override bool IsDebugFlying() => m_debugFly;

    /// <summary>
    /// The bow draw updates before the attack, so a heavy windup's published aim stands for the frame.
    /// </summary>
    protected override void CustomFixedUpdate(float dt)
    {
        UpdateAttackBowDraw(GetCurrentWeapon(), dt);
        base.CustomFixedUpdate(dt);
    }

    /// <summary>
    /// Holding the attack with a bow draws it further each frame; letting go releases the draw.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt) =>
        m_attackDrawTime = m_attackHold && weapon?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? m_attackDrawTime + dt : 0;
}

public class BaseAI : MonoBehaviour
{
    static readonly int Obstacles = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    public float m_viewRange = 30;
    public float m_alertRange = 9;
    public EffectList m_alertedEffects = new();
    public EffectList m_idleSound = new();

    protected Character m_character;
    protected ZNetView m_nview;
    protected float m_timeSinceHurt = 99999;
    bool alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public virtual Character GetTargetCreature() => null;

    internal virtual void OnDamaged(Character attacker) => m_timeSinceHurt = 0;

    /// <summary>
    /// A point can be reached unless it lies inside an obstacle.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool HavePath(Vector3 target) => !BoxCollider.All.Any(box => box && box.Contains(target + Vector3.up * 0.45f));

    public bool IsSleeping() => false;
    public bool IsAlerted() => alerted;

    public void Alert()
    {
        if (alerted) return;
        alerted = true;
        m_alertedEffects.Create(transform.position, transform.rotation);
    }

    /// <summary>
    /// Players and monsters are enemies; monsters among themselves are not.
    /// </summary>
    public bool IsEnemy(Character other) => other && other != m_character
        && (other.GetFaction() == Faction.Players) != (m_character.GetFaction() == Faction.Players);

    /// <summary>
    /// Within view range, with no obstacle on the line between the eyes.
    /// </summary>
    public bool CanSeeTarget(Character target)
    {
        if (!target) return false;
        var eye = transform.position + Vector3.up * 1.5f;
        var toTarget = target.transform.position + Vector3.up * 1.5f - eye;
        return toTarget.magnitude <= m_viewRange && !Physics.Raycast(eye, toTarget, toTarget.magnitude, Obstacles, QueryTriggerInteraction.Ignore);
    }
}

public sealed class MonsterAI : BaseAI
{
    public float m_minAttackInterval;
    public float m_consumeSearchRange = 5;
    public float m_fleeIfLowHealth;
    public float m_fleeTimeSinceHurt = 20;

    Character m_targetCreature;

    public override Character GetTargetCreature() => m_targetCreature;

    internal override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        if (!m_targetCreature) SetTarget(attacker);
        Alert();
    }

    /// <summary>
    /// Keeps a living enemy as its target, else takes the nearest enemy it can see. Within alert
    /// range it is alerted; it closes in, running once alerted, and attacks an alerted target
    /// within the weapon's reach once the weapon and the creature are ready again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        if (!m_nview.IsOwner()) return false;
        m_timeSinceHurt += dt;
        if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature))) m_targetCreature = null;
        if (!m_targetCreature)
            m_targetCreature = Character.GetAllCharacters().Where(c => IsEnemy(c) && !c.IsDead() && CanSeeTarget(c))
                .OrderBy(c => (c.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
        var target = m_targetCreature;
        if (!target)
        {
            m_character.SetMoveDir(Vector3.zero);
            return true;
        }
        var toTarget = target.transform.position - transform.position;
        toTarget.y = 0;
        if (toTarget.magnitude <= m_alertRange) Alert();
        m_character.SetLookDir(toTarget);
        var humanoid = (Humanoid)m_character;
        var weapon = humanoid.GetCurrentWeapon();
        if (weapon == null || toTarget.magnitude > weapon.m_shared.m_aiAttackRange + target.GetRadius())
        {
            m_character.SetMoveDir(toTarget.normalized);
            m_character.SetRun(IsAlerted());
            return true;
        }
        m_character.SetMoveDir(Vector3.zero);
        if (IsAlerted() && Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval
            && humanoid.GetTimeSinceLastAttack() >= m_minAttackInterval) DoAttack(target, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetTarget(Character attacker)
    {
        if (attacker && IsEnemy(attacker) && !attacker.IsDead()) m_targetCreature = attacker;
    }

    /// <summary>
    /// Starts the current weapon's attack on the target.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool DoAttack(Character target, bool isFriend) => m_character is Humanoid humanoid && humanoid.StartAttack(target, false);
}

public sealed class CharacterAnimEvent : MonoBehaviour
{
    Character m_character;
    ZNetView m_nview;
    Animator m_animator;

    void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponent<Animator>();
    }

    /// <summary>
    /// Runs each frame after the character's own update. The game plays animation events here;
    /// this stand-in has none, and its attack timing reads the animator's speed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) { }
}

/// <summary>
/// Sets the animator's bools that the game synchronizes between peers, listed in m_boolHashes.
/// </summary>
public sealed class ZSyncAnimation : MonoBehaviour
{
    int[] m_boolHashes = { Animator.StringToHash("blocking") };
    Animator m_animator;

    void Awake() => m_animator = GetComponent<Animator>();

    public void SetBool(int hash, bool value)
    {
        if (m_boolHashes.Contains(hash)) m_animator.SetBool(hash, value);
    }
}
