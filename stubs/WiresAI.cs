/*
 * Stand-in for the creature-personality add-on registered as kajetan.valheim.wiresai, version
 * 0.3.5, which is not served. Its own Harmony patch on Character.Awake gives each new creature a
 * record (Individual) of body axes and personality drawn from its id, keeps it in Phys and applies
 * the body to the creature's health; a patch on Character.RPC_Damage scales incoming hits by the
 * body's size. Its settings can turn it off.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace WiresAI
{
    [BepInPlugin(Guid, "WiresAI", "0.3.5")]
    public sealed class WiresPlugin : BaseUnityPlugin
    {
        const string Guid = "kajetan.valheim.wiresai";

        public sealed class Physical
        {
            public Individual Individual;
        }

        public static readonly Dictionary<Character, Physical> Phys = new();
        static ConfigEntry<bool> enabled, individual;
        Harmony harmony;

        void Awake()
        {
            enabled = Config.Bind("General", "Enabled", true, new ConfigDescription("Enable WiresAI."));
            individual = Config.Bind("General", "Individual physiology and psychology", true,
                new ConfigDescription("Give each creature its own body and mind."));
            Config.Bind("General", "Faction-aware encounters", true, new ConfigDescription("Let packs hunt together."));
            Config.Bind("Tuning", "Behaviour strength", 1f,
                new ConfigDescription("How strongly the mind steers behaviour.", new AcceptableValueRange<float>(0f, 2f)));
            harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Character), "Awake"),
                postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(WiresPlugin), nameof(CreatureAwake))));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Character), nameof(Character.RPC_Damage)),
                prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(WiresPlugin), nameof(IncomingHit))));
        }

        void OnDestroy()
        {
            harmony.UnpatchSelf();
            Phys.Clear();
        }

        static void CreatureAwake(Character __instance, ZNetView ___m_nview)
        {
            if (!enabled.Value || !individual.Value || __instance is Player) return;
            var physical = Phys[__instance] = new Physical
            {
                Individual = new Individual(__instance.GetZDOID().ID, __instance.m_name, 1, __instance.IsBoss(), __instance.IsTamed()),
            };
            ApplyHealth(__instance, physical, ___m_nview, __instance.GetMaxHealth());
        }

        static void IncomingHit(Character __instance, ref HitData hit) => ScaleIncomingHit(__instance, ref hit);

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ApplyHealth(Character character, Physical physical, ZNetView nview, float baseHealth)
        {
            if (nview.IsOwner()) character.SetMaxHealth(baseHealth * physical.Individual.Size);
        }

        /// <summary>
        /// A larger body takes less of each hit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ScaleIncomingHit(Character character, ref HitData hit)
        {
            if (Phys.TryGetValue(character, out var physical)) hit.m_damage.Modify(1 / physical.Individual.Size);
        }
    }

    /// <summary>
    /// One creature's body (Axis: size, animation speed, sight, each 0.75 to 1.25) and mind (five
    /// axes, 0 to 1), drawn from its seed.
    /// </summary>
    public sealed class Individual
    {
        public float[] Axis;
        public float Size, AnimSpeed, Sight;

        public float Aggression { get; set; }
        public float Courage { get; set; }
        public float Tactics { get; set; }
        public float Retaliation { get; set; }
        public float Cohesion { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Individual(uint seed, string prefab, int level, bool boss, bool tamed)
        {
            var random = new Random((int)seed ^ prefab.GetStableHashCode());
            float Next() => (float)random.NextDouble();
            Axis = new[] { 0.75f + Next() / 2, 0.75f + Next() / 2, 0.75f + Next() / 2 };
            Size = Axis[0];
            AnimSpeed = Axis[1];
            Sight = Axis[2];
            Aggression = Next();
            Courage = Next();
            Tactics = Next();
            Retaliation = Next();
            Cohesion = Next();
        }
    }
}
