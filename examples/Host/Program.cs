// Does the host's part and no more: the game loads MinoLor through its plugin loader, the user turns
// on "Log decisions" in the settings, and a small scene runs for some seconds.
using BepInEx.Bootstrap;
using UnityEngine;

Game.Start(netTime: 1200 * 10 + 600);
Chainloader.Load(typeof(Jotunn.Main), typeof(MinoLor.Plugin));
// The user turns on "Log decisions" in the settings.
Chainloader.PluginInfos["calvetro.minolor"].Instance.Config
    .TryGetEntry("Debug", "Log decisions", out BepInEx.Configuration.ConfigEntry<bool> trace);
trace.Value = true;

var player = Game.Spawn<Player>("Player", Vector3.zero, Faction.Players,
    Game.Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 40, 2));
player.SetMaxHealth(500);
Game.Spawn<Humanoid>("Draugr", new Vector3(0, 0, 12), Faction.Undead,
    Game.Item("draugr_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 30, 2));
Game.Spawn<Humanoid>("Draugr", new Vector3(2, 0, 13), Faction.Undead,
    Game.Item("draugr_axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 35, 2));
Game.Spawn<Humanoid>("Greydwarf", new Vector3(-6, 0, 15), Faction.ForestMonsters,
    Game.Item("Greydwarf_attack", ItemDrop.ItemData.ItemType.OneHandedWeapon, 10, 2));
Game.Spawn<Humanoid>("Goblin", new Vector3(6, 0, 14), Faction.PlainsMonsters,
    Game.Item("GoblinSword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 45, 2.2f));

// The player stands, faces the pack and swings at whatever comes within reach.
player.SetLookDir(Vector3.forward);
for (var frame = 0; frame < 400; frame++)
{
    Game.Step(0.05f);
    foreach (var creature in Character.GetAllCharacters().ToArray())
        if (creature != player && !creature.IsDead() && Vector3.Distance(creature.transform.position, player.transform.position) < 2.5f)
        {
            player.SetLookDir(creature.transform.position - player.transform.position);
            player.StartAttack(creature, frame % 3 == 0);
        }
}
System.Console.WriteLine($"After 20 s the player has {player.GetHealth():0} of {player.GetMaxHealth():0} health.");
Chainloader.Unload();
