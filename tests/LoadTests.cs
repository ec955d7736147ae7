/*
 * Loads the plugin at noon and checks the config defaults, the Harmony patch on
 * Character.RPC_Damage and the setup summary written to the log. It then checks that destroying
 * the plugin component removes the patch again.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace MinoLor.Tests;

public class LoadTests : Scene
{
    [Fact]
    public void LoadingBindsDefaultsPatchesAndLogsSetupAndDestroyingUnpatches()
    {
        Load(Noon);
        var plugin = Plugin.Instance;
        Assert.Equal((false, 2.5f, 0.35f, 0.8f, 22f), (plugin.Bosses.Value, plugin.Guard.Cooldown.Value, plugin.ParryShare.Value,
                                                       plugin.Rock.Strength.Value, plugin.Cry.Cooldown.Value));
        // The day/night tactic is expected to have no cooldown entry at all.
        Assert.Null(plugin.TimeOfDay.Cooldown);
        var damage = AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage));
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(damage).Owners);
        Assert.Contains("Enabled=True; bosses=False; trace=False; guard=1 (35", Log.ToString());
        Assert.Contains("rock=0.8; cry=1; feint=1; day/night=1; season=1 (absent); WiresAI=absent", Log.ToString());

        UnityEngine.Object.Destroy(plugin);
        // Once the last patch is gone GetPatchInfo can return null, so the owners fall back to an
        // empty list.
        Assert.DoesNotContain(Plugin.Id, Harmony.GetPatchInfo(damage)?.Owners ?? Enumerable.Empty<string>());
    }
}
