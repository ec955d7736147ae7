/*
 * Connects by reflection to the add-on registered as Plugin.Wires, disables its body effects and
 * reads each creature's personality values. Install must run once before the other members. It
 * resolves every type, method, field and configuration entry it needs and refuses to act unless
 * all of them match. It then patches the constructor and the health and incoming-damage methods,
 * and caches the lookup table and accessors. Mind and Cleverness use that cache to find a
 * creature's record through the table's TryGetValue, and return null or 0 whenever the bridge is
 * inactive.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MinoLor
{
    // The creature's mind, read by reflection so neither mod references the
    // other and WiresAI is still not a dependency. Its body effects are
    // neutralized; its personality axes are read per creature. If WiresAI
    // differs from the expected build or is disabled, it is left untouched
    // and everything reports absent.
    internal static class WireBridge
    {
        /// <summary>
        /// References to the other add-on's own settings, read live so that toggling them there
        /// takes effect here. Setting enabled to null marks the bridge inactive.
        /// </summary>
        static ConfigEntry<bool> enabled, individual, groups;
        static ConfigEntry<float> behavior;
        static MethodInfo tryGetPhysical;
        static object physicalTable;
        static FieldInfo physicalIndividual;
        static PropertyInfo tactics;
        static PropertyInfo[] mind;

        /// <summary>
        /// False whenever Install bailed out, because enabled is then null. The behaviour setting
        /// is read only once the first two checks pass.
        /// </summary>
        internal static bool HasTactics => enabled?.Value == true
            && individual?.Value == true && behavior.Value > 0;
        internal static bool HasPacks => HasTactics && groups.Value;

        internal static string Install(Harmony harmony)
        {
            HarmonyMethod Hook(string name) => new(AccessTools.DeclaredMethod(typeof(WireBridge), name));

            if (Chainloader.PluginInfos.TryGetValue(Plugin.Wires, out var info) == false)
                return "absent";

            var wires = info.Instance.GetType();
            var individualType = wires.Assembly.GetType("WiresAI.Individual");
            var physical = AccessTools.Inner(wires, "Physical");
            var constructor = individualType == null ? null : AccessTools.Constructor(individualType,
                new[] { typeof(uint), typeof(string), typeof(int), typeof(bool), typeof(bool) });
            var health = physical == null ? null : AccessTools.DeclaredMethod(wires, "ApplyHealth",
                new[] { typeof(Character), physical, typeof(ZNetView), typeof(float) });
            var damage = AccessTools.DeclaredMethod(wires, "ScaleIncomingHit",
                new[] { typeof(Character), typeof(HitData).MakeByRefType() });
            var table = AccessTools.DeclaredField(wires, "Phys");
            var body = physical == null ? null : AccessTools.DeclaredField(physical, "Individual");
            var tacticsProperty = individualType == null ? null : AccessTools.DeclaredProperty(individualType, "Tactics");
            var lookup = physical == null || table == null ? null : AccessTools.Method(table.FieldType,
                "TryGetValue", new[] { typeof(Character), physical.MakeByRefType() });

            var file = info.Instance.Config;
            // Any mismatch here leaves everything unpatched, from the exact version string to the
            // expected field types or the other add-on not owning a patch on Character.Awake.
            if (info.Metadata.Version != new Version("0.3.5") || constructor == null ||
                health == null || damage == null || lookup == null ||
                body == null || tacticsProperty == null ||
                file.TryGetEntry("General", "Enabled", out enabled) == false ||
                file.TryGetEntry("General", "Individual physiology and psychology",
                    out individual) == false ||
                file.TryGetEntry("General", "Faction-aware encounters",
                    out groups) == false ||
                file.TryGetEntry("Tuning", "Behaviour strength",
                    out behavior) == false ||
                AccessTools.DeclaredField(individualType, "Axis")?.FieldType != typeof(float[]) ||
                AccessTools.DeclaredField(individualType, "Size")?.FieldType != typeof(float) ||
                AccessTools.DeclaredField(individualType, "AnimSpeed")?.FieldType != typeof(float) ||
                AccessTools.DeclaredField(individualType, "Sight")?.FieldType != typeof(float) ||
                Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Character), "Awake"))?.Owners
                    .Contains(Plugin.Wires) != true)
            {
                enabled = null;
                Plugin.Instance.CompatibilityWarning(
                    "WiresAI's active 0.3.5 Body hooks were not found; WiresAI was left untouched. "
                    + "Do not combine other WiresAI builds with TalverixToughness without checking health ownership.");
                return "untouched";
            }

            try
            {
                // The constructor postfix flattens each new record's body values. The prefixes
                // return false, so Harmony skips the original health and damage-scaling methods
                // entirely.
                harmony.Patch(constructor, postfix: Hook(nameof(NeutralBody)));
                harmony.Patch(health, prefix: Hook(nameof(SkipBody)));
                // Its incoming-damage scaling belongs to the body as well.
                harmony.Patch(damage, prefix: Hook(nameof(SkipBody)));
            }
            catch (Exception exception)
            {
                // Install runs before PatchAll, so UnpatchSelf here removes only the hooks this
                // bridge has just added and leaves the other add-on as it was.
                harmony.UnpatchSelf();
                enabled = null;
                Plugin.Instance.CompatibilityWarning($"WiresAI Body hooks could not be installed; WiresAI was left untouched: {exception.Message}");
                return "untouched";
            }

            // The table is read from a static field once and kept; later lookups all go through
            // this same instance.
            physicalTable = table.GetValue(null);
            tryGetPhysical = lookup;
            physicalIndividual = body;
            tactics = tacticsProperty;
            // The axis order matches TacticsApi.Mind. If any property is missing or not a float,
            // Mind returns null, while Cleverness still works through its own property.
            mind = Array.ConvertAll(new[] { "Aggression", "Courage", "Tactics", "Retaliation", "Cohesion" },
                name => AccessTools.DeclaredProperty(tacticsProperty.DeclaringType, name));
            if (Array.Exists(mind, p => p == null || p.PropertyType != typeof(float)))
                mind = null;
            return "0.3.5, body neutral / mind retained";
        }

        internal static float[] Mind(Character creature)
        {
            if (HasTactics == false || mind == null) return null;
            var arguments = new object[] { creature, null };
            // TryGetValue writes its out value into arguments[1], which then holds the creature's
            // body record.
            if ((bool)tryGetPhysical.Invoke(physicalTable, arguments) == false) return null;
            var person = physicalIndividual.GetValue(arguments[1]);
            return person == null ? null : Array.ConvertAll(mind, p => (float)p.GetValue(person));
        }

        // The creature's tactics axis, or 0 when WiresAI's personality layers
        // are absent or disabled: tactics then fire at their untouched base rate.
        internal static float Cleverness(Character creature)
        {
            if (HasTactics == false) return 0;
            var arguments = new object[] { creature, null };
            if ((bool)tryGetPhysical.Invoke(physicalTable, arguments) == false) return 0;
            var person = physicalIndividual.GetValue(arguments[1]);
            // Example: a tactics value of 0.8 makes the guard probability factor in Defense 1 +
            // 0.35 × 0.8 = 1.28.
            return person == null ? 0 : (float)tactics.GetValue(person);
        }

        /// <summary>
        /// Harmony fills the triple-underscore parameters from the new instance's fields. This
        /// resets every axis and the size, animation speed and sight fields to 1.
        /// </summary>
        static void NeutralBody(float[] ___Axis, ref float ___Size,
                                ref float ___AnimSpeed, ref float ___Sight)
        {
            for (var i = 0; i < ___Axis.Length; i++) ___Axis[i] = 1;
            ___Size = ___AnimSpeed = ___Sight = 1;
        }

        static bool SkipBody() => false;
    }
}
