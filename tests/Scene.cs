// Loads MinoLor as the game does, through the stand-in chainloader into a fresh stand-in world, and
// gives each test the few helpers it needs to set a scene; disposing quits the game.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using MinoLor;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinoLor.Tests;

public abstract class Scene : IDisposable
{
    protected const double Day = 1200, Noon = Day * 10 + 600, Night = Day * 10 + 1080, Dawn = Day * 10 + 300;
    readonly TextWriter console = Console.Out;
    protected readonly StringWriter Log = new();
    protected Player Player;

    /// <summary>
    /// Starts the world at the given network time (days 10 to 19 are summer when the seasons add-on
    /// runs), loads the plugins with "Log decisions" on and places a player at the origin.
    /// </summary>
    protected void Load(double netTime, params Type[] addOns)
    {
        Console.SetOut(Log);
        Game.Start(netTime);
        Chainloader.Load(new[] { typeof(Jotunn.Main), typeof(Plugin) }.Concat(addOns).ToArray());
        Setting<bool>("Debug", "Log decisions").Value = true;
        Player = Game.Spawn<Player>("Player", Vector3.zero, Faction.Players,
            Game.Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 40, 2));
    }

    protected static ConfigEntry<T> Setting<T>(string section, string key, string plugin = Plugin.Id)
    {
        Chainloader.PluginInfos[plugin].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry);
        return entry;
    }

    /// <summary>
    /// A creature at the point, facing the player, holding a weapon of the given damage.
    /// </summary>
    protected Humanoid Creature(string name, Vector3 position, float damage = 30, Faction faction = Faction.Undead,
                                ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.OneHandedWeapon)
    {
        var creature = Game.Spawn<Humanoid>(name, position, faction, Game.Item(name + "_weapon", type, damage, 2));
        creature.transform.rotation = Quaternion.LookRotation(Player.transform.position - position);
        return creature;
    }

    protected static MonsterAI AI(Character creature) => (MonsterAI)creature.GetBaseAI();
    protected static ZDO Zdo(Character creature) => Tactics.Zdo(creature);
    protected static int Count(Character creature, string name) => Zdo(creature).GetInt(Tactics.Key("n_" + name));
    internal static Move Manoeuvre(Character creature) => (Move)Zdo(creature).GetInt(Tactics.Key("move"));
    internal static Special LastSpecial(Character creature) => (Special)Zdo(creature).GetInt(Tactics.Key("act"));
    protected static T Field<T>(object instance, string name) => Traverse.Create(instance).Field(name).GetValue<T>();
    protected static bool DoAttack(MonsterAI ai, Character target) =>
        (bool)AccessTools.Method(typeof(MonsterAI), "DoAttack").Invoke(ai, new object[] { target, false });
    protected static void SetTarget(MonsterAI ai, Character target) =>
        AccessTools.Method(typeof(MonsterAI), "SetTarget").Invoke(ai, new object[] { target });

    /// <summary>
    /// Seeds the random source so that its next draws lie within 0.05 of the wanted values.
    /// </summary>
    protected static void Rolls(params float[] wanted)
    {
        for (var seed = 0; ; seed++)
        {
            UnityEngine.Random.InitState(seed);
            if (wanted.All(value => Math.Abs(UnityEngine.Random.value - value) < 0.05f))
            {
                UnityEngine.Random.InitState(seed);
                return;
            }
        }
    }

    /// <summary>
    /// A melee hit of the given damage from the player, sent to the creature's owner.
    /// </summary>
    protected void Hit(Character target, float damage, Vector3? direction = null)
    {
        var hit = new HitData { m_dir = direction ?? (target.transform.position - Player.transform.position).normalized, m_attacker = Player.GetZDOID() };
        hit.m_damage.m_slash = damage;
        target.Damage(hit);
    }

    public void Dispose()
    {
        Chainloader.Unload();
        Game.Stop();
        Console.SetOut(console);
        // The bridge binds once per game; a new game here starts it unbound again.
        AccessTools.Field(typeof(WireBridge), "enabled").SetValue(null, null);
    }
}
