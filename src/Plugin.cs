/*
 * Registers the add-on with BepInEx, binds its admin-only configuration and installs every Harmony
 * patch in the assembly. Awake first stores the shared Instance that patches and helpers use to
 * read settings. It then binds each tactic as a Feature with a switch, a strength and an optional
 * cooldown, connects the two optional add-ons before patching, and logs the resulting setup. Soft
 * dependencies only make loading wait for those add-ons when they are present. The network
 * attribute requires every peer to run the add-on with a matching minor version.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;

namespace MinoLor
{
    // MinoLor 1.1.0 adds creature behaviours: reactive blocking and
    // timed parries, dodging, weapon lunges, rock throwing, battle cries and
    // feints. Guards use the existing creature weapons and normal block
    // machinery. Time of day and season affect timing and weights, never a
    // creature's body.
    //
    // WiresAI interop: setup neutralizes WiresAI's physiology (its body axes,
    // health and incoming-damage scaling) and keeps its personality layers.
    [BepInPlugin(Id, "MinoLor", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(Plugin.Pov, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Plugin.Wires, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Plugin.Seasons, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Plugin.Revive, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
                          Jotunn.Utils.VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Groups one tactic's settings. Amount folds the switch into the strength, so a disabled
        /// feature reads as 0 and every probability scaled by it becomes 0.
        /// </summary>
        internal sealed class Feature
        {
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntry<float> Strength;
            internal ConfigEntry<float> Cooldown;

            internal float Amount => Enabled.Value ? Strength.Value : 0;

            /// <summary>
            /// Formats the value for the startup log, for example strength 0.8 as "0.8" and 1 as
            /// "1".
            /// </summary>
            public override string ToString() =>
                Enabled.Value ? $"{Strength.Value:0.##}" : "off";
        }

        internal const string Id = "calvetro.minolor";
        internal const string Version = "1.1.0";
        internal const string Pov = "treextr.pathofvalheiman";
        internal const string Wires = "kajetan.valheim.wiresai";
        internal const string Seasons = "shudnal.Seasons";
        internal const string Revive = "calvetro.talverixrevive";

        /// <summary>
        /// Set first in Awake, before any patch is installed, so every patch body can read settings
        /// through it.
        /// </summary>
        internal static Plugin Instance;
        internal ConfigEntry<bool> Enabled, Bosses, Trace;
        internal Feature Guard, Dodge, Lunge, Rock, Cry, Feint,
                        TimeOfDay, Season;
        internal ConfigEntry<float> ParryShare;
        Harmony harmony;

        void Awake()
        {
            Instance = this;
            Enabled = Admin("General", nameof(Enabled), true,
                            "Enable Talverix creature tactics.");
            Bosses = Admin("General", "Include bosses", false,
                           "Allow environmental tactics for bosses. No species-specific specials are added to vanilla bosses.");
            Trace = Admin("Debug", "Log decisions", false,
                          "Log committed tactics by creature, only on its owner.");
            // Defaults: guard strength 1 with a 2.5-second cooldown. Time of day and season below
            // take no cooldown.
            Guard = BindFeature("Block and parry", 1f, 2.5f,
                "Scales the probability of a reactive frontal melee guard.");
            ParryShare = Number("Block and parry", "Parry share", 0.35f, 0f, 1f,
                "Share of attempted guards that use the timed parry window.");
            Dodge = BindFeature("Dodge", 1f, 7f,
                "Scales the sidestep distance and response chance to a telegraphed attack.");
            Lunge = BindFeature("Lunge", 1f, 12f,
                "Scales the starting range of a melee rush. Uses the normal melee attack.");
            Rock = BindFeature("Rock throw", 0.8f, 11f,
                "Scales the thrown rock damage relative to the creature's own attack.");
            Cry = BindFeature("War cry", 1f, 22f,
                "Scales the 20% attack animation speed bonus; lasts six seconds.");
            Feint = BindFeature("Feint", 1f, 14f,
                "Scales feint frequency and step distance. Wire's AI handles feints when active.");
            TimeOfDay = BindFeature("Time of day", 1f, null,
                "Scales dawn/dusk hunts, daylight guarding and night sight and ambushes.");
            Season = BindFeature("Season", 1f, null,
                "Scales tactical differences between Seasons seasons.");

            harmony = new Harmony(Id);
            // Both bridges are bound before PatchAll, so a failed hook install in WireBridge can
            // call UnpatchSelf while this Harmony instance still holds only its own hooks.
            var wires = WireBridge.Install(harmony);
            var climate = Climate.Bind();
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo($"Enabled={Enabled.Value}; bosses={Bosses.Value}; trace={Trace.Value}; "
                + $"guard={Guard} ({ParryShare.Value:P0} parry); dodge={Dodge}; lunge={Lunge}; rock={Rock}; "
                + $"cry={Cry}; feint={Feint}; day/night={TimeOfDay}; season={Season} ({climate}); WiresAI={wires}");
        }

        /// <summary>
        /// Removes every patch made under this add-on's Harmony id when the plugin object is
        /// destroyed.
        /// </summary>
        void OnDestroy() => harmony?.UnpatchSelf();

        /// <summary>
        /// Each feature gets its own section; for section "Block and parry" the switch reads
        /// "Enable block and parry tactics.". Strength is limited to 0 through 2, and a cooldown to
        /// 1 through 120 seconds.
        /// </summary>
        Feature BindFeature(string section, float strength, float? cooldown, string description) =>
            new()
            {
                Enabled = Admin(section, nameof(Feature.Enabled), true,
                                $"Enable {section.ToLowerInvariant()} tactics."),
                Strength = Number(section, nameof(Feature.Strength), strength, 0, 2, description),
                Cooldown = cooldown == null ? null
                    : Number(section, "Cooldown seconds", cooldown.Value, 1, 120,
                             "Minimum seconds between attempts per creature."),
            };

        /// <summary>
        /// Every entry is marked IsAdminOnly for Jotunn's configuration handling; range stays null
        /// for settings that are not numeric.
        /// </summary>
        ConfigEntry<T> Admin<T>(string section, string name, T value, string description,
                                AcceptableValueBase range = null) =>
            Config.Bind(section, name, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        ConfigEntry<float> Number(string section, string name, float value, float min, float max,
                                  string description) =>
            Admin(section, name, value, description, new AcceptableValueRange<float>(min, max));

        /// <summary>
        /// Logs only when Trace is on; callers pass the text already built.
        /// </summary>
        internal void Decision(Character creature, string action)
        {
            if (Trace.Value)
                Logger.LogInfo($"{creature.gameObject.name}: {action}");
        }

        internal void CompatibilityWarning(string message) => Logger.LogWarning(message);
    }
}
