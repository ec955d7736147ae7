/*
 * Adds tactical behaviour to monster AI by patching the monster's AI update, its attack call and
 * the player's attack updates. Before each AI update the prefix scales view, alert,
 * attack-interval and food-search values by the current climate, and the postfix puts them back
 * and calls Decide, which picks at most one manoeuvre: dodge, war cry, night stalk, rock throw or
 * lunge. A manoeuvre lives as keys on the creature's ZDO (kind, point, deadline, target) and is
 * steered on later updates by ContinueMove until it expires or ends in an attack fired through
 * DoAttack with a pending special tag. Players publish their bow-draw or heavy-windup aim on their
 * own ZDO so the owners of nearby monsters can dodge it, and war cries reach allies owned on other
 * peers through an RPC.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace MinoLor;

internal static class Tactics
{
    /// <summary>
    /// Per-creature scratch data on this peer only, keyed weakly so an entry goes away with its
    /// creature; anything other peers must see is written to the ZDO instead.
    /// </summary>
    private static readonly ConditionalWeakTable<Humanoid, State> States = new();
    /// <summary>
    /// Accessors for private game fields and methods, bound once here so the per-frame calls below
    /// need no reflection lookups.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Character, ZNetView> View = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    private static readonly AccessTools.FieldRef<Character, Vector3> LookDirection = AccessTools.FieldRefAccess<Character, Vector3>("m_lookDir");
    private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
    private static readonly AccessTools.FieldRef<BaseAI, float> HurtAge = AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
    private static readonly AccessTools.FieldRef<Humanoid, float> DrawTime = AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
    private static readonly Func<BaseAI, Vector3, bool> HavePath = AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(AccessTools.DeclaredMethod(typeof(BaseAI), "HavePath"));
    /// <summary>
    /// Fire calls DoAttack through this delegate, so those calls also pass through the
    /// MonsterAttack patch further down.
    /// </summary>
    private static readonly Func<MonsterAI, Character, bool, bool> DoAttack = AccessTools.MethodDelegate<Func<MonsterAI, Character, bool, bool>>(AccessTools.DeclaredMethod(typeof(MonsterAI), "DoAttack"));
    private static readonly Action<MonsterAI, Character> SetTarget = AccessTools.MethodDelegate<Action<MonsterAI, Character>>(AccessTools.DeclaredMethod(typeof(MonsterAI), "SetTarget"));

    /// <summary>
    /// MoveTarget holds the target of the current manoeuvre; CombatTarget holds the creature's
    /// alerted target, which packmates read in JoinHunt and TryCry.
    /// </summary>
    private static readonly KeyValuePair<int, int> MoveTarget = ZDO.GetHashZDOID("minolor_move_target");
    private static readonly KeyValuePair<int, int> CombatTarget = ZDO.GetHashZDOID("minolor_combat_target");
    /// <summary>
    /// Manoeuvre kind as an int (0 means none), its deadline in network ticks, and its destination
    /// point.
    /// </summary>
    private static readonly int MoveKey = Key("move");
    private static readonly int MoveUntil = Key("move_until");
    private static readonly int MovePoint = Key("move_point");
    /// <summary>
    /// Cooldown deadlines in network ticks; an action may fire again once Now reaches the stored
    /// value, and a missing key reads as 0.
    /// </summary>
    private static readonly int DodgeReady = Key("dodge_ready");
    private static readonly int LungeReady = Key("lunge_ready");
    private static readonly int FeintReady = Key("feint_ready");
    private static readonly int RockReady = Key("rock_ready");
    private static readonly int CryReady = Key("cry_ready");
    /// <summary>
    /// Deadline of a war-cry boost on the creature's own ZDO, read by CryAnimation to speed up its
    /// attack animations.
    /// </summary>
    internal static readonly int CryUntil = Key("cry_until");
    /// <summary>
    /// Written on a player's ZDO by UpdateAim: AimKind is 0 for nothing, 1 for a drawn bow and 2
    /// for a heavy melee windup, and AimKey is the look direction.
    /// </summary>
    internal static readonly int AimKey = Key("aim");
    internal static readonly int AimKind = Key("aim_kind");
    /// <summary>
    /// A long on a player's ZDO that this file only reads; any non-zero value makes ValidTarget
    /// reject that player.
    /// </summary>
    private static readonly int ReviveDown = "calvetro.talverixrevive.until".GetStableHashCode();
    /// <summary>
    /// Layers treated as obstacles by the line checks in TryRoute and ContinueMove.
    /// </summary>
    private static readonly int WorldMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    private static readonly int RockSpecies = "Greydwarf".GetStableHashCode();
    private static readonly int RockProjectile = "Greydwarf_throw_projectile".GetStableHashCode();
    /// <summary>
    /// The last special a creature used and when that record expires, both written by Act.
    /// </summary>
    private static readonly int ActKey = Key("act");
    private static readonly int ActUntil = Key("act_until");
    /// <summary>
    /// Counter key hashes cached by name, so each counter name is hashed only once.
    /// </summary>
    private static readonly Dictionary<string, int> CounterKeys = new();
    /// <summary>
    /// GetRockAsset's cache; it is tied to the scene instance it was built from.
    /// </summary>
    private static ZNetScene rockScene;
    private static Attack rockAsset;

    private static Plugin Config => Plugin.Instance;
    /// <summary>
    /// The stable hash gives the same key on every peer, which ZDO keys need.
    /// </summary>
    internal static int Key(string name) => ("minolor_" + name).GetStableHashCode();

    /// <summary>
    /// Adds to a named integer counter on the creature's ZDO, for example 4 plus Count(actor,
    /// "cry_allies", 3) leaves 7. Only the owner writes, and zero or negative amounts are ignored.
    /// </summary>
    internal static void Count(Character creature, string name, int amount = 1)
    {
        var zdo = Zdo(creature);
        if (zdo == null || !zdo.IsOwner() || amount <= 0) return;
        if (!CounterKeys.TryGetValue(name, out var key)) CounterKeys[name] = key = Key("n_" + name);
        zdo.Set(key, zdo.GetInt(key) + amount);
    }

    /// <summary>
    /// Stores which special the creature just used and a deadline seconds from now; non-owners
    /// write nothing.
    /// </summary>
    private static void Act(Character creature, Special special, float seconds)
    {
        var zdo = Zdo(creature);
        if (zdo == null || !zdo.IsOwner()) return;
        zdo.Set(ActKey, (int)special);
        zdo.Set(ActUntil, Later(Now, seconds));
    }

    /// <summary>
    /// Network time in ticks, the clock every deadline stored on a ZDO is compared against.
    /// </summary>
    internal static long Now => ZNet.instance.GetTime().Ticks;
    /// <summary>
    /// TimeSpan has 10,000,000 ticks per second, so Later(now, 0.65f) adds 6,500,000 ticks.
    /// </summary>
    internal static long Later(long now, float seconds) => now + (long)(seconds * TimeSpan.TicksPerSecond);
    /// <summary>
    /// Returns null when the view is missing or invalid, so callers must check the result.
    /// </summary>
    internal static ZDO Zdo(Character character)
    {
        var view = View(character);
        return view && view.IsValid() ? view.GetZDO() : null;
    }

    /// <summary>
    /// Returns state only for creatures this peer should drive: feature enabled, a non-player
    /// Humanoid owned here, untamed, alive, run by MonsterAI, and a boss only when the config
    /// allows bosses. Everything else gets null, and every patch then leaves the game's behaviour
    /// alone; the first call for a creature creates its State.
    /// </summary>
    internal static State For(Character character) => Config.Enabled.Value && character is Humanoid actor && actor is not Player && actor.IsOwner()
        && !actor.IsTamed() && !actor.IsDead() && (!actor.IsBoss() || Config.Bosses.Value) && actor.GetBaseAI() is MonsterAI
        ? States.GetValue(actor, static c => new State(c)) : null;
    /// <summary>
    /// Players are also rejected in ghost mode, while debug flying, or while ReviveDown on their
    /// ZDO is non-zero. The DoAttack prefix uses this check to cancel attacks on such targets.
    /// </summary>
    internal static bool ValidTarget(Character target) => target && !target.IsDead() && !target.m_aiSkipTarget && !target.IsTeleporting() && !target.InCutscene()
        && (target is not Player || (!target.InGhostMode() && !target.IsDebugFlying() && (Zdo(target)?.GetLong(ReviveDown) ?? 0) == 0));
    /// <summary>
    /// True when the actor can start a new action, with no attack, dodge, minor action, stagger or
    /// knockback under way.
    /// </summary>
    internal static bool Free(Humanoid actor) => actor.CanMove() && !actor.InAttack() && !actor.InDodge() && !actor.InMinorAction() && !actor.IsStaggering() && !actor.IsKnockedBack();
    /// <summary>
    /// Adds to ValidTarget that the target is an enemy, the AI is awake, neither side is in lava
    /// and the target is outside no-monster areas.
    /// </summary>
    private static bool ValidCombat(State state, Character target) => ValidTarget(target) && state.AI.IsEnemy(target) && !state.AI.IsSleeping() && !state.Actor.InLava() && !target.AboveOrInLava()
        && !EffectArea.IsPointInsideNoMonsterArea(target.transform.position);

    /// <summary>
    /// Sorts creatures by a case-insensitive prefix of the object name; the first match wins,
    /// Goblin and Fuling share one family, as do SeekerSoldier and SeekerBrute, and any other name
    /// gets Other.
    /// </summary>
    private static Family Classify(string name) => name.StartsWith("Greydwarf", StringComparison.OrdinalIgnoreCase) ? Family.Greydwarf
        : name.StartsWith("Troll", StringComparison.OrdinalIgnoreCase) ? Family.Troll
        : name.StartsWith("Skeleton", StringComparison.OrdinalIgnoreCase) ? Family.Skeleton
        : name.StartsWith("Draugr", StringComparison.OrdinalIgnoreCase) ? Family.Draugr
        : name.StartsWith("Goblin", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Fuling", StringComparison.OrdinalIgnoreCase) ? Family.Fuling
        : name.StartsWith("Dverger", StringComparison.OrdinalIgnoreCase) ? Family.Dverger
        : name.StartsWith("SeekerSoldier", StringComparison.OrdinalIgnoreCase) || name.StartsWith("SeekerBrute", StringComparison.OrdinalIgnoreCase) ? Family.Soldier
        : name.StartsWith("Charred", StringComparison.OrdinalIgnoreCase) ? Family.Charred
        : name.StartsWith("Wolf", StringComparison.OrdinalIgnoreCase) ? Family.Wolf
        : name.StartsWith("Hatchling", StringComparison.OrdinalIgnoreCase) ? Family.Drake : Family.Other;

    /// <summary>
    /// Drops the vertical part, so every distance and direction below is horizontal.
    /// </summary>
    private static Vector3 Flat(Vector3 value) { value.y = 0f; return value; }
    private static bool Grounded(Humanoid actor) => actor.IsOnGround() && !actor.IsFlying() && !actor.InWater();
    /// <summary>
    /// A null attack counts as not melee.
    /// </summary>
    private static bool IsMelee(Attack attack) => attack != null && attack.m_attackType is Attack.AttackType.Horizontal or Attack.AttackType.Vertical or Attack.AttackType.Special;

    /// <summary>
    /// Runs after each successful AI update of a driven creature and takes at most one action. It
    /// publishes the combat target, continues or clears any active manoeuvre, then polls at most
    /// every 0.2 s and tries, in order, a pack hunt when out of combat, then dodge, war cry, night
    /// ambush, rock throw and lunge; the first that succeeds ends the call.
    /// </summary>
    private static void Decide(State state, Climate climate, bool wasAlerted)
    {
        var ai = state.AI;
        var actor = state.Actor;
        var target = ai.GetTargetCreature();
        var zdo = Zdo(actor);
        var now = Now;
        var move = (Move)zdo.GetInt(MoveKey);
        var combat = ValidCombat(state, target);
        // Only an alerted creature with a valid combat target publishes its target; otherwise it
        // publishes None, which JoinHunt skips.
        var combatId = combat && ai.IsAlerted() ? target.GetZDOID() : ZDOID.None;
        // Written only when it changes, so an unchanged value isn't set again on every update.
        if (zdo.GetZDOID(CombatTarget) != combatId) zdo.Set(CombatTarget, combatId);

        // A manoeuvre carries on only while the same target is still a valid combat target and the
        // actor is free; if that fails, or ContinueMove returns false, the move key is cleared.
        if (move != Move.None)
        {
            if (combat && target.GetZDOID() == zdo.GetZDOID(MoveTarget) && Free(actor) && ContinueMove(state, target, zdo, now, move)) return;
            zdo.Set(MoveKey, 0);
        }
        if (!Free(actor) || ai.IsSleeping()) return;

        // Per-creature throttle in local game time, separate from the network-tick cooldowns.
        if (Time.time < state.PollAt) return;
        state.PollAt = Time.time + 0.2f;
        if (!combat)
        {
            // Hunting is tried only with no target at all, a positive hunt weight and
            // WireBridge.HasPacks false.
            if (target == null && climate.Hunt > 0f && !WireBridge.HasPacks) JoinHunt(state, climate);
            return;
        }
        // With tracing on, the climate is logged once per creature each time its day phase or
        // season changes.
        if (Config.Trace.Value && (!state.HasClimate || state.Day != climate.Day || state.Season != climate.Season))
        {
            state.HasClimate = true;
            state.Day = climate.Day;
            state.Season = climate.Season;
            Config.Decision(actor, $"{climate.Day}/{climate.Season}: sight x{climate.Sight:0.00}, pressure x{climate.Pressure:0.00}, guard x{climate.Guard:0.00}, hunt {climate.Hunt:0.00}, food search x{climate.Hunger:0.00}");
        }
        var toTarget = Flat(target.transform.position - actor.transform.position);
        var distance = toTarget.magnitude;
        // Stops when almost on top of the target, which also keeps the division below away from
        // zero, or when the target is out of sight.
        if (distance < 0.1f || !ai.CanSeeTarget(target)) return;
        // Leaves a fleeing creature alone: hurt more recently than m_fleeTimeSinceHurt and below
        // the m_fleeIfLowHealth fraction.
        if (ai.m_fleeIfLowHealth > 0f && HurtAge(ai) < ai.m_fleeTimeSinceHurt && actor.GetHealthPercentage() < ai.m_fleeIfLowHealth) return;
        var direction = toTarget / distance;

        // Dodging is checked before every other action, so an aimed shot or swing gets a response
        // first.
        if (Grounded(actor) && TryDodge(state, target, zdo, now, climate, direction, distance)) return;
        if (ai.IsAlerted() && TryCry(state, target, zdo, now, distance)) return;
        // Night ambush: not alerted before this update, night weight positive, 4 to 12 m away,
        // target facing more than about 81° away (cosine below 0.15), cooldown passed, and a clear
        // route to a point up to 3 m ahead. At 10 m that point is 3 m ahead; at 4 m it is 2 m.
        if (!wasAlerted && climate.Night > 0f && Grounded(actor) && distance is >= 4f and <= 12f
            && Vector3.Dot(target.transform.forward, -direction) < 0.15f && zdo.GetLong(LungeReady) <= now
            && TryRoute(state, actor.transform.position + direction * Mathf.Min(3f, distance - 2f)))
        {
            // The ambush shares the lunge cooldown with a fixed 15 s, so an ambush also delays the
            // next lunge.
            zdo.Set(LungeReady, Later(now, 15f));
            // The stalk lasts 0.65 s times the night weight, so 0.65 s at full night; ContinueMove
            // then turns it into a rush.
            StartMove(state, target, zdo, Move.Stalk, target.transform.position, Later(now, 0.65f * climate.Night), "night ambush: quiet approach");
            Count(actor, "ambush");
            return;
        }

        // Everything after this needs an alerted creature holding a weapon aimed at enemies.
        if (!ai.IsAlerted()) return;
        var item = actor.GetCurrentWeapon();
        if (item == null || item.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy) return;
        var attack = item.m_shared.m_attack;
        // Reach is the weapon's AI attack range plus the target's radius.
        var range = item.m_shared.m_aiAttackRange + target.GetRadius();
        // Specials wait out the normal weapon and creature attack intervals, so they never add
        // attacks beyond the usual pace.
        if (!Ready(state, item)) return;

        // Rock throw for Greydwarf or Troll families: cooldown passed, beyond melee reach (at
        // least 3 m, or range plus 0.2 m for a melee weapon), under 18 m, a rock asset available,
        // and facing the target within about 26° (cosine above 0.9). The cooldown is set only if
        // the attack actually fired.
        if (Config.Rock.Amount > 0f && state.Family is Family.Greydwarf or Family.Troll && now >= zdo.GetLong(RockReady)
            && distance > Mathf.Max(3f, IsMelee(attack) ? range + 0.2f : 3f) && distance < 18f && GetRockAsset() != null && Vector3.Dot(actor.transform.forward, direction) > 0.9f && Fire(state, target, Special.Rock))
        {
            zdo.Set(RockReady, Later(now, Config.Rock.Cooldown.Value));
        }
        else if (Config.Lunge.Amount > 0f && IsMelee(attack) && Grounded(actor) && state.Family is not (Family.Other or Family.Drake)
            && now >= zdo.GetLong(LungeReady) && distance > range + 0.4f && distance <= range + 2.5f * Config.Lunge.Amount * climate.Pressure && TryRoute(state, actor.transform.position + direction * (distance - range + 0.3f)))
        {
            zdo.Set(LungeReady, Later(now, Config.Lunge.Cooldown.Value));
            StartMove(state, target, zdo, Move.Rush, target.transform.position, Later(now, 0.85f), "lunge: rush");
        }
    }

    /// <summary>
    /// Both the weapon's own AI interval and the creature's minimum attack interval must have
    /// passed.
    /// </summary>
    private static bool Ready(State state, ItemDrop.ItemData weapon) => Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval && state.Actor.GetTimeSinceLastAttack() >= state.AI.m_minAttackInterval;
    /// <summary>
    /// Reacts to aim that a player target published on its ZDO. Troll and Soldier families never
    /// dodge, and the target must be within 23 m; a heavy windup counts only within 5.5 m. The aim
    /// must point at the actor within about 14° for a bow (cosine 0.97) or about 40° for a windup
    /// (cosine 0.76).
    /// </summary>
    private static bool TryDodge(State state, Character target, ZDO zdo, long now, Climate climate, Vector3 direction, float distance)
    {
        var amount = Config.Dodge.Amount * climate.Evasion;
        if (amount <= 0f || state.Family is Family.Troll or Family.Soldier || target is not Player enemy || now < zdo.GetLong(DodgeReady) || distance > 23f) return false;
        if (Zdo(enemy) is not {} enemyZdo) return false;
        var kind = enemyZdo.GetInt(AimKind);
        if (kind == 0 || (kind == 2 && distance > 5.5f)) return false;
        if (Vector3.Dot(Flat(enemyZdo.GetVec3(AimKey, Vector3.zero)).normalized, -direction) < (kind == 1 ? 0.97f : 0.76f)) return false;
        // The sidestep runs perpendicular to the line to the target, on a random side.
        var side = Vector3.Cross(Vector3.up, direction) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        var start = state.Actor.transform.position;
        // Sidestep length is 2.5 m at amount 1, and 0.3 gives 0.75, which is raised to the 1.15 m
        // floor.
        var offset = Mathf.Clamp(2.5f * amount, 1.15f, 4.25f);
        var point = start + side * offset;
        // The cooldown is spent before the chance roll, so a failed roll still waits out the full
        // cooldown.
        zdo.Set(DodgeReady, Later(now, Config.Dodge.Cooldown.Value));
        // Success chance is 0.72 × amount, capped at 95%, so 72% at amount 1.
        if (UnityEngine.Random.value > Mathf.Min(0.95f, 0.72f * amount)) return false;
        // If the chosen side is blocked, the mirrored point on the other side is tried.
        if (!TryRoute(state, point))
        {
            point = start - side * offset;
            if (!TryRoute(state, point)) return false;
        }
        StartMove(state, target, zdo, Move.Dodge, point, Later(now, 0.65f), kind == 1 ? "dodge: drawn bow" : "dodge: heavy windup");
        Count(state.Actor, "dodge");
        return true;
    }

    /// <summary>
    /// Overwrites any earlier manoeuvre; Decide later keeps it only while MoveTarget still matches
    /// the creature's current target.
    /// </summary>
    private static void StartMove(State state, Character target, ZDO zdo, Move move, Vector3 point, long until, string reason)
    {
        zdo.Set(MovePoint, point);
        zdo.Set(MoveUntil, until);
        zdo.Set(MoveTarget, target.GetZDOID());
        zdo.Set(MoveKey, (int)move);
        Config.Decision(state.Actor, reason);
    }

    /// <summary>
    /// Steers the actor one update along the stored manoeuvre and returns true; returning false
    /// ends it, and Decide then clears the move key. That also happens right after a rush has fired
    /// its attack.
    /// </summary>
    private static bool ContinueMove(State state, Character target, ZDO zdo, long now, Move move)
    {
        var actor = state.Actor;
        if (!Grounded(actor)) return false;
        var until = zdo.GetLong(MoveUntil);
        var actorPosition = actor.transform.position;
        var targetDir = Flat(target.transform.position - actorPosition);
        var dir = targetDir;
        // Dodge and FeintBack head for the stored point and finish at the deadline or within about
        // 0.49 m of it (squared 0.24).
        if (move is Move.Dodge or Move.FeintBack)
        {
            if ((move == Move.Dodge ? Config.Dodge.Amount : Config.Feint.Amount) <= 0f) return false;
            dir = Flat(zdo.GetVec3(MovePoint, actorPosition) - actorPosition);
            if (now >= until || dir.sqrMagnitude < 0.24f)
            {
                // A finished dodge simply ends, while a finished step back turns into a
                // FeintStrike rush at the target lasting 0.85 s.
                if (move == Move.Dodge) return false;
                StartMove(state, target, zdo, Move.FeintStrike, target.transform.position, Later(now, 0.85f), "feint: return to strike");
                return true;
            }
        }
        else if (move == Move.Stalk)
        {
            if (Config.TimeOfDay.Amount <= 0f) return false;
            // The stalk becomes a 1 s rush when it times out or comes within 3 m (squared 9);
            // Alert makes the creature fight normally from then on.
            if (now >= until || targetDir.sqrMagnitude < 9f)
            {
                state.AI.Alert();
                StartMove(state, target, zdo, Move.Rush, target.transform.position, Later(now, 1f), "night ambush: burst");
                return true;
            }
        }
        else
        {
            // Rush and FeintStrike end at the deadline or when sight is lost. Within reach and
            // facing within about 32° (cosine 0.85) a ready melee attack fires, tagged Feint or
            // Lunge, and false hands control back to the attack.
            if (now >= until || !state.AI.CanSeeTarget(target)) return false;
            var item = actor.GetCurrentWeapon();
            if (item != null && IsMelee(item.m_shared.m_attack) && Ready(state, item) && targetDir.magnitude <= item.m_shared.m_aiAttackRange + target.GetRadius()
                && Vector3.Dot(actor.transform.forward, targetDir.normalized) > 0.85f && Fire(state, target, move == Move.FeintStrike ? Special.Feint : Special.Lunge)) return false;
        }
        var heading = dir.normalized;
        // Stops steering when there is no direction or a world obstacle lies within 0.85 m at knee
        // height.
        if (heading == Vector3.zero || Physics.Raycast(actorPosition + Vector3.up * 0.45f, heading, 0.85f, WorldMask, QueryTriggerInteraction.Ignore)) return false;
        // A dodge looks along its sidestep; every other move keeps facing the target.
        actor.SetLookDir(move == Move.Dodge ? heading : targetDir);
        actor.SetMoveDir(heading);
        // Stalking walks quietly; every other move runs.
        actor.SetRun(move != Move.Stalk);
        return true;
    }

    /// <summary>
    /// A point is usable when its ground lies within 1.3 m of the actor's height, it is not lava,
    /// the AI has a path to it, and nothing on the world layers blocks the straight line at 0.45 m
    /// up.
    /// </summary>
    private static bool TryRoute(State state, Vector3 point)
    {
        var start = state.Actor.transform.position;
        var delta = Flat(point - start);
        return Mathf.Abs(ZoneSystem.instance.GetSolidHeight(point) - start.y) < 1.3f && !ZoneSystem.instance.IsLava(point) && HavePath(state.AI, point)
            && !Physics.Raycast(start + Vector3.up * 0.45f, delta.normalized, delta.magnitude, WorldMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Pending is set only for the length of the call, so the DoAttack patch knows this is a
    /// special: it skips the feint, and its postfix can tag the attack. The finally clears Pending
    /// even if the call throws.
    /// </summary>
    private static bool Fire(State state, Character target, Special special)
    {
        state.Pending = special;
        try { return DoAttack(state.AI, target, false); }
        finally { state.Pending = Special.None; }
    }

    /// <summary>
    /// The result is cached per scene instance and rebuilt only when the scene changes, so a null
    /// result also stays until then. It first takes a projectile attack from the Greydwarf prefab's
    /// default items, then its random weapons, and otherwise builds an attack around the throw
    /// projectile prefab with fixed speed, angle and spread.
    /// </summary>
    private static Attack GetRockAsset()
    {
        var scene = ZNetScene.instance;
        if (scene == rockScene) return rockAsset;
        rockScene = scene;
        rockAsset = null;
        if (!scene) return null;
        var species = scene.GetPrefab(RockSpecies);
        if (species && species.TryGetComponent(out Humanoid humanoid)) rockAsset = FindRock(humanoid.m_defaultItems) ?? FindRock(humanoid.m_randomWeapon);
        if (rockAsset != null) return rockAsset;
        var projectile = scene.GetPrefab(RockProjectile);
        return projectile ? rockAsset = new Attack { m_attackProjectile = projectile, m_projectileVel = 22f, m_launchAngle = 3f, m_projectileAccuracy = 4f } : null;
    }

    /// <summary>
    /// Returns the first item whose primary attack is a projectile type with a projectile prefab
    /// set, or null.
    /// </summary>
    private static Attack FindRock(GameObject[] equipment)
    {
        foreach (var equipped in equipment)
        {
            if (equipped.TryGetComponent(out ItemDrop item) && item.m_itemData.m_shared.m_attack is {m_attackType: Attack.AttackType.Projectile} attack && attack.m_attackProjectile) return attack;
        }
        return null;
    }

    /// <summary>
    /// Writes to the player's own ZDO. Kind 0 changes only the kind and leaves the last direction
    /// in place, and the direction is rewritten only after it moves by more than about 0.03
    /// (squared 0.001).
    /// </summary>
    private static void UpdateAim(Player actor, int kind)
    {
        var zdo = Zdo(actor);
        if (zdo.GetInt(AimKind) != kind) zdo.Set(AimKind, kind);
        if (kind == 0) return;
        var direction = LookDirection(actor);
        if ((direction - zdo.GetVec3(AimKey, Vector3.zero)).sqrMagnitude > 0.001f) zdo.Set(AimKey, direction);
    }

    /// <summary>
    /// War cry for the Fuling, Draugr, Charred, Wolf and Greydwarf families, not bosses, within 13
    /// m, with no cooldown or cry under way. Allies within 18 m (squared 324) of the same pack that
    /// share the target get a 6 s boost. An owned ally's target is read directly and a remote
    /// ally's from its published CombatTarget.
    /// </summary>
    private static bool TryCry(State state, Character target, ZDO zdo, long now, float distance)
    {
        if (Config.Cry.Amount <= 0f || state.Actor.IsBoss() || distance > 13f || now < zdo.GetLong(CryReady) || now < zdo.GetLong(CryUntil)
            || state.Family is not (Family.Fuling or Family.Draugr or Family.Charred or Family.Wolf or Family.Greydwarf)) return false;
        // The cooldown is spent even when no ally answers.
        zdo.Set(CryReady, Later(now, Config.Cry.Cooldown.Value));
        var actor = state.Actor;
        var position = actor.transform.position;
        var allies = 0;
        var until = Later(now, 6f);
        var targetId = target.GetZDOID();
        foreach (var creature in Character.GetAllCharacters())
        {
            if (!creature || creature == actor || (creature.transform.position - position).sqrMagnitude > 324f || !SamePack(state, creature)) continue;
            var view = View(creature);
            var sharedTarget = view.IsOwner()
                ? creature.GetBaseAI().GetTargetCreature()?.GetZDOID() ?? ZDOID.None
                : view.GetZDO().GetZDOID(CombatTarget);
            if (sharedTarget != targetId) continue;
            // Allies owned here get the boost written directly; the rest get the RPC that CryRpc
            // handles on their owner's peer.
            if (view.IsOwner()) view.GetZDO().Set(CryUntil, until);
            else view.InvokeRPC("MinoLor_Cry", actor.GetZDOID(), targetId);
            allies++;
        }
        // With no allies there is no cry, so false lets the later actions in Decide run.
        if (allies == 0) return false;
        zdo.Set(CryUntil, until);
        Count(actor, "cry");
        Count(actor, "cry_allies", allies);
        (state.AI.m_alertedEffects.HasEffects() ? state.AI.m_alertedEffects : state.AI.m_idleSound).Create(position, actor.transform.rotation);
        Config.Decision(actor, $"special: war cry ({allies} allies)");
        return true;
    }

    /// <summary>
    /// A packmate is alive, untamed, not a boss, of the same faction and family, run by MonsterAI,
    /// and has a ZDO.
    /// </summary>
    private static bool SamePack(State state, Character ally) => !ally.IsDead() && !ally.IsTamed() && !ally.IsBoss() && ally.GetFaction() == state.Actor.GetFaction()
        && ally.GetBaseAI() is MonsterAI && Classify(ally.gameObject.name) == state.Family && Zdo(ally) != null;

    /// <summary>
    /// Runs at most every 2 s per creature, over a radius of 15 m plus 10 m times the hunt weight
    /// (hunt 0.5 gives 20 m). It takes the first packmate-published target that is a valid enemy,
    /// within the radius and reachable, with the path check skipped for flyers. SetTarget may
    /// refuse a target, so the result is checked before alerting.
    /// </summary>
    private static void JoinHunt(State state, Climate climate)
    {
        if (state.Family == Family.Other || Time.time < state.PackAt) return;
        state.PackAt = Time.time + 2f;
        var radius = 15f + 10f * climate.Hunt;
        var actorPosition = state.Actor.transform.position;
        foreach (var allyCharacter in Character.GetAllCharacters())
        {
            if (!allyCharacter || allyCharacter == state.Actor || (allyCharacter.transform.position - actorPosition).sqrMagnitude > radius * radius || !SamePack(state, allyCharacter)) continue;
            var id = Zdo(allyCharacter).GetZDOID(CombatTarget);
            if (id.IsNone()) continue;
            var found = ZNetScene.instance.FindInstance(id);
            if (!found || !found.TryGetComponent(out Character enemy) || !ValidCombat(state, enemy)
                || (enemy.transform.position - actorPosition).sqrMagnitude > radius * radius || !state.Actor.IsFlying() && !HavePath(state.AI, enemy.transform.position)) continue;
            SetTarget(state.AI, enemy);
            if (state.AI.GetTargetCreature() == enemy)
            {
                state.AI.Alert();
                Config.Decision(state.Actor, $"pack hunt: {climate.Day}/{climate.Season}");
                return;
            }
        }
    }

    /// <summary>
    /// Pending is non-None only inside Fire. PollAt and PackAt are local game-time throttles, and
    /// HasClimate, Day and Season serve only trace logging.
    /// </summary>
    internal sealed class State(Humanoid actor)
    {
        internal readonly Humanoid Actor = actor;
        internal readonly Family Family = Classify(actor.gameObject.name);
        internal readonly MonsterAI AI = (MonsterAI)actor.GetBaseAI();
        internal Special Pending;
        internal float PollAt;
        internal float PackAt;
        internal bool HasClimate;
        internal DayPhase Day;
        internal SeasonPhase Season;
    }

    /// <summary>
    /// HarmonyAfter makes these patches run after those of the listed Harmony ids. The prefix
    /// scales the AI values for one update and the postfix restores them, restoring a value only
    /// while it still equals what the prefix wrote, so a change made meanwhile is kept.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI)), HarmonyAfter(Plugin.Pov, Plugin.Wires)]
    internal static class AiUpdate
    {
        private static void Prefix(MonsterAI __instance, Character ___m_character, out Scope __state)
        {
            // The default leaves State null, so the postfix does nothing for creatures not driven
            // here.
            __state = default;
            var state = For(___m_character);
            if (state == null) return;
            __state.State = state;
            __state.WasAlerted = __instance.IsAlerted();
            var climate = __state.Climate = Climate.Read(state.Family);
            __state.View = __instance.m_viewRange;
            __state.Alert = __instance.m_alertRange;
            __state.Interval = __instance.m_minAttackInterval;
            __state.Food = __instance.m_consumeSearchRange;
            __state.ModifiedView = __instance.m_viewRange = __instance.m_viewRange * climate.Sight;
            __state.ModifiedAlert = __instance.m_alertRange = __instance.m_alertRange * climate.Pressure;
            // Higher pressure shortens the attack interval, for example 2 s at pressure 1.25
            // becomes 1.6 s; when WireBridge.HasTactics is true the interval is left unscaled.
            __state.ModifiedInterval = WireBridge.HasTactics ? __instance.m_minAttackInterval : __instance.m_minAttackInterval /= climate.Pressure;
            __state.ModifiedFood = __instance.m_consumeSearchRange *= climate.Hunger;
        }

        private static void Postfix(MonsterAI __instance, bool __result, Scope __state)
        {
            var state = __state.State;
            if (state == null) return;
            if (__instance.m_viewRange == __state.ModifiedView) __instance.m_viewRange = __state.View;
            if (__instance.m_alertRange == __state.ModifiedAlert) __instance.m_alertRange = __state.Alert;
            if (__instance.m_minAttackInterval == __state.ModifiedInterval) __instance.m_minAttackInterval = __state.Interval;
            if (__instance.m_consumeSearchRange == __state.ModifiedFood) __instance.m_consumeSearchRange = __state.Food;
            // Decide runs only when the game's AI update returned true.
            if (__result) Decide(state, __state.Climate, __state.WasAlerted);
        }
    }

    /// <summary>
    /// Returning false from the prefix skips the game's DoAttack. Friendly attacks pass through
    /// untouched, attacks on invalid targets are cancelled, specials from Fire pass, and regular
    /// attacks are held back while a manoeuvre is active.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "DoAttack"), HarmonyAfter(Plugin.Pov, Plugin.Wires)]
    internal static class MonsterAttack
    {
        private static bool Prefix(Character target, bool isFriend, Character ___m_character, out State __state)
        {
            __state = isFriend ? null : For(___m_character);
            if (__state == null || !target) return true;
            if (!ValidTarget(target)) return false;
            if (__state.Pending != Special.None) return true;
            var actor = __state.Actor;
            var zdo = Zdo(actor);
            if (zdo.GetInt(MoveKey) != 0) return false;
            var amount = Config.Feint.Amount;
            // A feint is tried only without WireBridge.HasTactics, for grounded, free, non-boss
            // Fuling, Draugr, Charred or Dverger creatures holding a melee weapon, once the
            // cooldown has passed.
            if (WireBridge.HasTactics || amount <= 0f || actor.IsBoss() || !Grounded(actor) || !Free(actor) || Now < zdo.GetLong(FeintReady)
                || __state.Family is not (Family.Fuling or Family.Draugr or Family.Charred or Family.Dverger) || !IsMelee(actor.GetCurrentWeapon()?.m_shared.m_attack)) return true;
            var away = Flat(actor.transform.position - target.transform.position).normalized;
            // The step back is 1.6 m × amount, clamped to 1 to 2.5 m.
            var point = actor.transform.position + away * Mathf.Clamp(1.6f * amount, 1f, 2.5f);
            var now = Now;
            zdo.Set(FeintReady, Later(now, Config.Feint.Cooldown.Value));
            // Chance is 0.65 × amount, capped at 90%, and the cooldown is already spent; a lost
            // roll or a blocked route lets the normal attack go ahead.
            if (UnityEngine.Random.value > Mathf.Min(0.9f, 0.65f * amount) || !TryRoute(__state, point)) return true;
            // Cancels this attack and steps back for 0.4 s; ContinueMove then turns the step into
            // a FeintStrike rush.
            StartMove(__state, target, zdo, Move.FeintBack, point, Later(now, 0.4f), "feint: step back");
            return false;
        }

        /// <summary>
        /// Counts every attack that started, and tags specials while Pending is still set, since
        /// Fire clears it only after DoAttack returns. A rock converts the attack just begun into a
        /// projectile throw copied from the rock asset, with damage scaled by Rock.Amount.
        /// </summary>
        private static void Postfix(bool __result, State __state)
        {
            if (!__result || __state == null) return;
            var actor = __state.Actor;
            Count(actor, "attack");
            switch (__state.Pending)
            {
                case Special.Rock:
                    var attack = CurrentAttack(actor);
                    var asset = GetRockAsset();
                    if (attack != null && asset != null)
                    {
                        attack.m_attackType = Attack.AttackType.Projectile;
                        attack.m_attackProjectile = asset.m_attackProjectile;
                        attack.m_projectileVel = asset.m_projectileVel;
                        attack.m_projectileVelMin = asset.m_projectileVelMin;
                        attack.m_launchAngle = asset.m_launchAngle;
                        attack.m_projectileAccuracy = asset.m_projectileAccuracy;
                        attack.m_damageMultiplier *= Config.Rock.Amount;
                        Config.Decision(actor, "special: rock throw");
                        Count(actor, "rock");
                        Act(actor, Special.Rock, 3f);
                    }
                    break;
                case Special.Lunge:
                    Config.Decision(actor, "special: lunge strike");
                    Count(actor, "lunge");
                    Act(actor, Special.Lunge, 1.6f);
                    break;
                case Special.Feint:
                    Config.Decision(actor, "special: feint strike");
                    Count(actor, "feint");
                    Act(actor, Special.Feint, 1.6f);
                    break;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
    internal static class BowAim
    {
        private static void Postfix(Player __instance)
        {
            // The owning player publishes kind 1 once the draw time exceeds 0.12 and 0 otherwise;
            // the dodge config gates it so no aim data is written while dodging is off.
            if (Config.Enabled.Value && Config.Dodge.Amount > 0f && __instance.IsOwner()) UpdateAim(__instance, DrawTime(__instance) > 0.12f ? 1 : 0);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UpdateAttack")]
    internal static class HeavyAim
    {
        private static void Postfix(Humanoid __instance)
        {
            if (__instance is not Player actor || !Config.Enabled.Value || Config.Dodge.Amount <= 0f || !actor.IsOwner()) return;
            // Returns while a bow is drawn, so this patch never overwrites the kind 1 that BowAim
            // wrote.
            if (actor.IsDrawingBow()) return;
            var attack = CurrentAttack(actor);
            // Heavy means a melee secondary attack or one with a charge animation, under way and
            // begun less than 0.75 s ago.
            var heavy = attack != null && IsMelee(attack) && (Secondary(actor) || !string.IsNullOrEmpty(attack.m_chargeAnimationBool)) && actor.InAttack() && actor.GetTimeSinceLastAttack() < 0.75f;
            UpdateAim(actor, heavy ? 2 : 0);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Awake")]
    internal static class CryRpc
    {
        private static void Postfix(Humanoid __instance, ZNetView ___m_nview)
        {
            // Registered on every MonsterAI humanoid at creation, because the sender doesn't know
            // which peer will own the creature.
            if (__instance is Player || !___m_nview.IsValid() || __instance.GetBaseAI() is not MonsterAI) return;
            ___m_nview.Register<ZDOID, ZDOID>("MinoLor_Cry", (sender, sourceId, targetId) =>
            {
                if (For(__instance) is not {} state || Config.Cry.Amount <= 0f) return;
                var source = ZNetScene.instance.FindInstance(sourceId);
                // The handler acts only where this creature is driven and only for a source in the
                // same pack within 18 m whose ZDO owner is the sender.
                if (!source || !source.TryGetComponent(out Humanoid ally) || !SamePack(state, ally) || (ally.transform.position - __instance.transform.position).sqrMagnitude > 324f || View(ally).GetZDO().GetOwner() != sender) return;
                var enemy = state.AI.GetTargetCreature();
                // The boost applies only when this creature's own current target is the one the
                // cry named.
                if (!ValidCombat(state, enemy) || enemy.GetZDOID() != targetId) return;
                var now = Now;
                var zdo = ___m_nview.GetZDO();
                // Only an expired boost is renewed, so an active cry is never lengthened.
                if (zdo.GetLong(CryUntil) <= now) zdo.Set(CryUntil, Later(now, 6f));
            });
        }
    }

    /// <summary>
    /// While the character is attacking and its CryUntil lies ahead, its owner raises animator
    /// speed by a factor of 1 + 0.2 × Cry.Amount, so 1.0 becomes 1.2 at amount 1.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate)), HarmonyAfter(Plugin.Pov, Plugin.Wires)]
    internal static class CryAnimation
    {
        private static readonly ConditionalWeakTable<CharacterAnimEvent, Applied> Speeds = new();

        private static void Prefix(CharacterAnimEvent __instance, Animator ___m_animator)
        {
            // Each tick first undoes the last boost, but only if the speed is still exactly the
            // value set, so a speed changed by other code is left alone.
            if (Speeds.TryGetValue(__instance, out var applied) && ___m_animator.speed == applied.Last) ___m_animator.speed = applied.Original;
        }

        private static void Postfix(CharacterAnimEvent __instance, Character ___m_character, ZNetView ___m_nview, Animator ___m_animator)
        {
            if (!Config.Enabled.Value || Config.Cry.Amount <= 0f || !___m_character || ___m_character is Player || !___m_nview.IsValid() || !___m_nview.IsOwner()
                || ___m_animator.speed < 0.01f || !___m_character.InAttack() || ___m_nview.GetZDO().GetLong(CryUntil) <= Now) return;
            var applied = Speeds.GetValue(__instance, static _ => new Applied());
            // The speed seen before boosting becomes the one restored on the next tick.
            applied.Original = ___m_animator.speed;
            applied.Last = applied.Original * (1f + 0.2f * Config.Cry.Amount);
            ___m_animator.speed = applied.Last;
        }

        /// <summary>
        /// Holds the speed before the boost and the boosted value the prefix compares against.
        /// </summary>
        private sealed class Applied
        {
            internal float Original;
            internal float Last;
        }
    }

    /// <summary>
    /// Carries the prefix's state, climate, original AI values and the values it wrote over to the
    /// postfix, which needs the written values for its restore check.
    /// </summary>
    internal struct Scope
    {
        internal State State;
        internal Climate Climate;
        internal bool WasAlerted;
        internal float View;
        internal float Alert;
        internal float Interval;
        internal float Food;
        internal float ModifiedView;
        internal float ModifiedAlert;
        internal float ModifiedInterval;
        internal float ModifiedFood;
    }
}
