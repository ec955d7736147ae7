/*
 * Lets certain humanoid creatures block or parry a player's frontal melee hit by opening a short
 * guard window around the damage call. The RPC_Damage prefix decides whether to guard, forces the
 * blocking flag and block timer, and keeps the earlier values in a per-creature Guard record.
 * While that record is active, the blocker postfix may swap in a fallback item, and the
 * block-attack patch reports the outcome and raises a short block pose. The finalizer restores
 * what the prefix overwrote, and a synchronized expiry lets the block-update postfix clear the
 * pose later.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

using static MinoLor.Tactics;

namespace MinoLor
{
    // Reactive guarding. Vanilla creatures only attack, so instead of asking the
    // AI to plan a defence, an incoming melee swing may open a brief guard about
    // to meet it, and on some a timed parry. The real block then runs in the
    // normal hit resolution, against a weapon-built fallback if the creature
    // bears no usable blocker. A block the guard cannot hold staggers as usual,
    // so gear still defines toughness.
    static class Defense
    {
        /// <summary>
        /// Read at each use, so it is null until the object database and the wooden shield prefab
        /// exist; callers then fall back to an empty effect list.
        /// </summary>
        static EffectList ShieldEffect =>
            ObjectDB.instance?.GetItemPrefab("ShieldWood")?.GetComponent<ItemDrop>()
            ?.m_itemData.m_shared.m_blockEffect;
        static Plugin Config => Plugin.Instance;
        /// <summary>
        /// Synchronized keys: the earliest time the next guard may open, and the time the block
        /// pose expires.
        /// </summary>
        static readonly int Ready = Key("guard_ready");
        static readonly int PoseUntil = Key("guard_pose_until");
        static readonly int Blocking = Animator.StringToHash("blocking");
        // Guard state per creature; active only while the hit that opened it resolves.
        static readonly ConditionalWeakTable<Humanoid, Guard> Guards = new();
        static readonly AccessTools.FieldRef<Character, bool> BlockingField =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        static readonly AccessTools.FieldRef<Humanoid, float> TimerField =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        static readonly AccessTools.FieldRef<ZSyncAnimation, int[]> AnimBools =
            AccessTools.FieldRefAccess<ZSyncAnimation, int[]>("m_boolHashes");

        /// <summary>
        /// One record per creature, reused across hits. The Previous fields hold the values the
        /// window overwrote, and PerfectEffects holds the creature's own perfect-block effect while
        /// a borrowed one is in place.
        /// </summary>
        internal sealed class Guard
        {
            internal Humanoid Actor;
            internal ItemDrop.ItemData Fallback;
            internal EffectList PerfectEffects;
            internal bool Active, Timed, PreviousBlock;
            internal float PreviousTimer;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyAfter(Plugin.Pov, Plugin.Wires, Plugin.Revive)]
        static class Damage
        {
            static void Prefix(Character __instance, HitData hit, out Guard __state)
            {
                __state = null;
                // Only a damaging, blockable, non-ranged hit from a valid player can open a guard,
                // and only if the creature counts that player as an enemy and is free to act.
                if (Config.Guard.Amount <= 0 || hit.m_blockable == false || hit.m_ranged ||
                    hit.GetTotalBlockableDamage() <= 0 || hit.GetAttacker() is not Player player ||
                    ValidTarget(player) == false) return;
                var state = For(__instance);
                if (state == null || state.AI.IsEnemy(player) == false || Free(state.Actor) == false)
                    return;

                // Only these families guard; all others never open a window.
                var chance = state.Family switch
                {
                    Family.Skeleton => 0.27f, Family.Draugr => 0.36f,
                    Family.Fuling => 0.34f, Family.Dverger => 0.39f,
                    Family.Soldier => 0.31f, Family.Charred => 0.40f, _ => 0f,
                };
                // Creatures of any other family leave here with no state, so the finalizer does
                // nothing for them.
                if (chance == 0) return;

                var actor = state.Actor;
                var toAttacker = player.transform.position - actor.transform.position;
                toAttacker.y = 0;
                // The attacker must lie within roughly 63 degrees of the creature's facing (a dot
                // product of 0.45), and the hit must travel against that facing, so blows from the
                // side or behind are never guarded.
                if (Vector3.Dot(actor.transform.forward, toAttacker.normalized) < 0.45f ||
                    Vector3.Dot(hit.m_dir, actor.transform.forward) > 0) return;
                // A shield in the left hand guards, otherwise the current weapon.
                // Soldiers guard even without either, through the fallback below.
                var item = actor.LeftItem is { } shield && shield.m_shared.m_itemType
                           == ItemDrop.ItemData.ItemType.Shield ? shield : actor.GetCurrentWeapon();
                // Other families need a shield or a non-bow weapon; soldiers may continue with no
                // item at all.
                if (state.Family != Family.Soldier &&
                    (item == null || item.m_shared.m_itemType
                                  == ItemDrop.ItemData.ItemType.Bow)) return;

                var zdo = Zdo(actor);
                var now = Now;
                // One guard per cooldown.
                if (zdo.GetLong(Ready) > now) return;
                var cleverness = WireBridge.Cleverness(actor);
                var probability = Config.Guard.Amount * Climate.Read(state.Family).Guard
                                * chance * (1 + 0.35f * cleverness);
                // Example: guard strength 1 in daylight with time strength 1 gives a climate Guard
                // of 1.3. A draugr with cleverness 0 then guards with probability 1.3 × 0.36 =
                // 0.468. The cap always leaves at least a one-in-ten chance of no guard.
                if (UnityEngine.Random.value >= Mathf.Min(0.9f, probability)) return;
                // With the default parry share 0.35 and cleverness 1, a guard is timed with chance
                // 0.35 × 1.35 = 0.4725.
                var timed = UnityEngine.Random.value
                            < Mathf.Clamp01(Config.ParryShare.Value * (1 + 0.35f * cleverness));
                var windowState = Guards.GetValue(actor, c => new Guard { Actor = c });
                windowState.Active = true;
                windowState.Timed = timed;
                // Saving the prior blocking flag and timer lets the finalizer restore exactly what
                // the creature had, even if it was already blocking.
                windowState.PreviousBlock = BlockingField(actor);
                windowState.PreviousTimer = TimerField(actor);
                BlockingField(actor) = true;
                // Timed windows start the block timer at 0 and plain ones at 1, which the block
                // resolution reads to tell a parry from an ordinary block.
                TimerField(actor) = timed ? 0 : 1;
                if (item == null || item.GetBaseBlockPower() <= 0
                    || item.m_shared.m_blockEffect.HasEffects() == false
                    || timed && item.m_shared.m_timedBlockBonus <= 1)
                {
                    // Creatures without a usable blocker guard with a fallback built
                    // from their weapon and the wooden shield's block effect.
                    var fallback = windowState.Fallback ??= new ItemDrop.ItemData
                    {
                        m_shared = new ItemDrop.ItemData.SharedData
                        {
                            m_timedBlockBonus = 2, m_useDurability = false,
                        },
                    };
                    // Example: a weapon dealing 50 total damage yields block power 45. With no
                    // item the value is 27, which the floor raises to 30. The fallback object is
                    // built once per creature, and only its power and effect are refreshed.
                    fallback.m_shared.m_blockPower =
                        Mathf.Max(30, (item?.GetDamage().GetTotalDamage() ?? 30) * 0.9f);
                    fallback.m_shared.m_blockEffect = ShieldEffect ?? new EffectList();
                }
                else windowState.Fallback = null;
                if (timed && actor.m_perfectBlockEffect.HasEffects() == false)
                {
                    windowState.PerfectEffects = actor.m_perfectBlockEffect;
                    // A parry needs a perfect-block effect to play, so a creature without one
                    // borrows the attacking player's effect until the finalizer restores the
                    // original.
                    actor.m_perfectBlockEffect = player.m_perfectBlockEffect;
                }
                zdo.Set(Ready, Later(now, Config.Guard.Cooldown.Value));
                __state = windowState;
            }

            /// <summary>
            /// A Harmony finalizer runs even when the damage call throws, so the overridden flag,
            /// timer and effect cannot outlive the hit.
            /// </summary>
            static void Finalizer(Guard __state)
            {
                if (__state == null) return;
                var actor = __state.Actor;
                __state.Active = false;
                BlockingField(actor) = __state.PreviousBlock;
                TimerField(actor) = __state.PreviousTimer;
                if (__state.PerfectEffects is { } original)
                {
                    actor.m_perfectBlockEffect = original;
                    __state.PerfectEffects = null;
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentBlocker))]
        static class Blocker
        {
            static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
            {
                // Substitution happens only inside an active window that needs a fallback.
                // Players, and creatures outside a window, keep their normal blocker.
                if (__instance is not Player && Guards.TryGetValue(__instance, out var guard) &&
                    guard.Active && guard.Fallback != null)
                    __result = guard.Fallback;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        [HarmonyAfter(Plugin.Pov)]
        static class BlockResult
        {
            /// <summary>
            /// Records the blockable damage before the block resolves, or -1 when no guard window
            /// is active, so the postfix ignores unrelated blocks.
            /// </summary>
            static void Prefix(Humanoid __instance, HitData hit, out float __state) =>
                __state = __instance is not Player && Guards.TryGetValue(__instance, out var guard) &&
                          guard.Active ? hit.GetTotalBlockableDamage() : -1;

            static void Postfix(Humanoid __instance, HitData hit, Character attacker,
                                bool __result, float __state)
            {
                if (__result == false || __state < 0 || Guards.TryGetValue(__instance, out var guard) == false) return;
                // Show the block pose through the synchronized blocking bool for a
                // moment; BlockPose clears it once that time has passed.
                var animation = Zanim(__instance);
                // Only animators whose synchronized bool hashes include the blocking hash get the
                // pose.
                if (Array.IndexOf(AnimBools(animation), Blocking) >= 0)
                {
                    animation.SetBool(Blocking, true);
                    Zdo(__instance).Set(PoseUntil, Later(Now, 0.38f));
                }
                // If blockable damage did not drop (for example 40 before and 40 after) or the
                // creature is staggering, the guard counts as broken. Otherwise a timed window
                // counts as a parry and an untimed one as a plain block.
                var message = __state <= hit.GetTotalBlockableDamage() ||
                              __instance.IsStaggering()
                    ? ("guard broken", "guard_broken")
                    : guard.Timed
                    ? (attacker.m_staggerWhenBlocked
                        ? "parry: stagger sent to " + attacker.GetHoverName()
                        : "parry: attacker cannot be staggered", "parry")
                    : ("block: frontal melee", "guard");
                Config.Decision(__instance, message.Item1);
                Count(__instance, message.Item2, 1);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateBlock))]
        static class BlockPose
        {
            static void Postfix(Humanoid __instance)
            {
                // Only the owner clears the pose, and a stored expiry of 0 means no pose is
                // pending.
                if (__instance is Player || __instance.IsOwner() == false) return;
                var zdo = Zdo(__instance);
                var until = zdo.GetLong(PoseUntil);
                if (until == 0 || until > Now) return;
                zdo.Set(PoseUntil, 0L);
                // After expiry the bool follows the creature's real blocking state, which the
                // finalizer has already restored.
                Zanim(__instance).SetBool(Blocking, __instance.IsBlocking());
            }
        }
    }
}
