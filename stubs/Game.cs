/*
 * Stand-in for the game's own types, which are not served, in the global namespace as the game has
 * them: characters with health, blocking, staggering and weapon attacks; a monster AI that picks
 * the nearest visible enemy, alerts, closes in and attacks; networked views whose data objects
 * (ZDO) are owned by a peer, with RPCs delivered on the owner's peer; and the world managers
 * (network clock, scene, flat terrain, day cycle, item database). Game is the plain main loop that
 * ties them together and can hold a second peer in the same process. Patched methods are marked
 * NoInlining so that the JIT cannot inline them past a patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// FNV-1a: the same value on every peer and every run, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public enum Faction { Players, ForestMonsters, Undead, Demon, MountainMonsters, PlainsMonsters, MistlandsMonsters, Dverger }

/// <summary>
/// The main loop: Start builds the world, Step advances it one frame.
/// </summary>
public static class Game
{
    public const long LocalPeer = 1, RemotePeer = 2;

    /// <summary>
    /// Creates the world managers, with the prefabs the game ships that other code looks up: the
    /// Greydwarf with its rock throw, the thrown rock and the wooden shield. The clock starts at the
    /// given network time in seconds.
    /// </summary>
    public static void Start(double netTime)
    {
        Stop();
        // The world is entered a while after the game itself started its clock.
        Time.time = 100;
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>().m_netTime = netTime;
        var scene = main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        var projectile = Prefab("Greydwarf_throw_projectile");
        var rock = Item("Greydwarf_throw", ItemDrop.ItemData.ItemType.OneHandedWeapon, 15, 20);
        var throwing = rock.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        throwing.m_attackType = Attack.AttackType.Projectile;
        throwing.m_attackProjectile = projectile;
        throwing.m_projectileVel = 20;
        throwing.m_launchAngle = 5;
        var greydwarf = Prefab("Greydwarf");
        greydwarf.AddComponent<Humanoid>().m_defaultItems = new[] { Item("Greydwarf_attack", ItemDrop.ItemData.ItemType.OneHandedWeapon, 10, 2), rock };
        scene.m_prefabs.AddRange(new[] { greydwarf, projectile });
        var shield = Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 0, 0);
        var guard = shield.GetComponent<ItemDrop>().m_itemData.m_shared;
        guard.m_blockPower = 10;
        guard.m_blockEffect = Effect("vfx_blocked");
        main.AddComponent<ObjectDB>().m_items.Add(shield);
    }

    /// <summary>
    /// Destroys every object of the running world.
    /// </summary>
    public static void Stop()
    {
        foreach (var gameObject in GameObject.live.ToArray()) UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>
    /// One frame: the clocks move on by dt seconds, then each character updates on the peer that
    /// owns it, as that peer's own game would run it.
    /// </summary>
    public static void Step(float dt)
    {
        Time.time += dt;
        ZNet.instance.m_netTime += dt;
        foreach (var character in Character.GetAllCharacters().ToArray())
            if (character) ZNet.instance.AsPeer(character.GetOwner(), () => character.Tick(dt));
    }

    public static void Run(float seconds, float dt = 0.05f)
    {
        for (var t = 0f; t < seconds; t += dt) Step(dt);
    }

    /// <summary>
    /// Spawns a character as the game does from a prefab: every component is in place before any
    /// Awake runs. Anything but a player gets a MonsterAI; the items are its default items.
    /// </summary>
    public static T Spawn<T>(string name, Vector3 position, Faction faction, params GameObject[] items) where T : Humanoid
    {
        var gameObject = Prefab(name);
        gameObject.transform.position = position;
        gameObject.AddComponent<ZNetView>();
        gameObject.AddComponent<Animator>();
        gameObject.AddComponent<ZSyncAnimation>();
        var character = gameObject.AddComponent<T>();
        character.m_name = name;
        character.m_faction = faction;
        character.m_defaultItems = items;
        if (character is not Player) gameObject.AddComponent<MonsterAI>();
        gameObject.AddComponent<CharacterAnimEvent>();
        gameObject.SetActive(true);
        return character;
    }

    /// <summary>
    /// An item prefab dealing slash damage, reaching range metres for the AI.
    /// </summary>
    public static GameObject Item(string name, ItemDrop.ItemData.ItemType type, float damage, float range)
    {
        var prefab = Prefab(name);
        var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = type;
        shared.m_damages.m_slash = damage;
        shared.m_aiAttackRange = range;
        if (type == ItemDrop.ItemData.ItemType.Bow) shared.m_attack.m_attackType = Attack.AttackType.Projectile;
        return prefab;
    }

    public static EffectList Effect(string prefab) =>
        new() { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab(prefab) } } };

    static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        return prefab;
    }
}
