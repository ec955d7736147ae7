/*
 * Runs the plugin with the WiresAI add-on loaded, whose per-creature Individual is reached through
 * WiresPlugin.Phys. The body is expected to be flattened to neutral values while the mind axes
 * stay and feed TacticsApi.Mind and the guard chance. Feints and pack hunts are expected to stay
 * off, and a WiresAI build whose hooks do not match is left alone with a warning.
 */
using BepInEx;
using UnityEngine;
using WiresAI;
using Xunit;

namespace MinoLor.Tests;

public class WiresTests : Scene
{
    /// <summary>
    /// Registered under the add-on's plugin ID but lacking the hooks the warning names, so loading
    /// it takes the mismatch path.
    /// </summary>
    [BepInPlugin(Plugin.Wires, "WiresAI", "0.3.4")]
    public sealed class OtherWiresBuild : BaseUnityPlugin { }

    static Individual Person(Character creature) => WiresPlugin.Phys[creature].Individual;

    [Fact]
    public void WithTheAddOnTheBodyIsNeutralAndHealthAndHitsAreLeftAlone()
    {
        Load(Noon, typeof(WiresPlugin));
        var greydwarf = Creature("Greydwarf", new Vector3(0, 0, 1.5f), faction: Faction.ForestMonsters);
        var person = Person(greydwarf);

        Assert.Contains("WiresAI=0.3.5, body neutral / mind retained", Log.ToString());
        // Each body axis, the size, the animation speed and the sight are expected at 1.
        Assert.Equal(new[] { 1f, 1f, 1f }, person.Axis);
        Assert.Equal((1f, 1f, 1f), (person.Size, person.AnimSpeed, person.Sight));
        // Even a body that grew later no longer scales the hits.
        person.Size = 2;
        Hit(greydwarf, 20);
        // The result of 80 out of 100 is the unscaled 20 hit on the default health.
        Assert.Equal((80f, 100f), (greydwarf.GetHealth(), greydwarf.GetMaxHealth()));
    }

    [Fact]
    public void MindGivesTheFiveAxesInOrderAndNullForADestroyedCreatureOrADisabledAddOn()
    {
        Load(Noon, typeof(WiresPlugin));
        var draugr = Creature("Draugr", new Vector3(0, 0, 5));
        var person = Person(draugr);

        Assert.Equal(new[] { person.Aggression, person.Courage, person.Tactics, person.Retaliation, person.Cohesion },
                     TacticsApi.Mind(draugr));
        var enabled = Setting<bool>("General", "Enabled", Plugin.Wires);
        // Switching the add-on's own Enabled setting off makes Mind return null; it is switched
        // back before the destroy, so the last null comes from the destroyed creature alone.
        enabled.Value = false;
        Assert.Null(TacticsApi.Mind(draugr));
        enabled.Value = true;
        Object.Destroy(draugr.gameObject);
        Assert.Null(TacticsApi.Mind(draugr));
    }

    [Theory]
    [InlineData(1f, 1)]
    [InlineData(0f, 0)]
    public void AHigherTacticsAxisRaisesTheGuardChance(float tactics, int guards)
    {
        Load(Noon, typeof(WiresPlugin));
        var draugr = Creature("Draugr", new Vector3(0, 0, 1.5f));
        Person(draugr).Tactics = tactics;
        // A first draw near 0.55 is expected to fall inside the guard chance when Tactics is 1 but
        // outside it when Tactics is 0.
        Rolls(0.55f, 0.8f);

        Hit(draugr, 25);

        Assert.Equal(guards, Count(draugr, "guard"));
    }

    [Fact]
    public void FeintsAndPackHuntsStayOffWhileTheAddOnRunsThem()
    {
        Load(Dawn, typeof(WiresPlugin));
        var draugr = Creature("Draugr", new Vector3(0, 0, 2));
        var joiner = Creature("Draugr", new Vector3(0, 0, 20));
        AI(joiner).m_viewRange = 5;
        Rolls(0.3f);

        Game.Run(1);

        // While the add-on runs feints, the draugr makes one plain attack and no feint, and the
        // joiner never takes the player's target even at dawn.
        Assert.Equal((0, 1), (Count(draugr, "feint"), Count(draugr, "attack")));
        Assert.Null(AI(joiner).GetTargetCreature());
    }

    [Fact]
    public void ABuildThatDoesNotMatchIsLeftUntouchedWithAWarning()
    {
        Load(Noon, typeof(OtherWiresBuild));

        Assert.Contains("[Warning:   MinoLor] WiresAI's active 0.3.5 Body hooks were not found; WiresAI was left untouched.",
                        Log.ToString());
        Assert.Contains("WiresAI=untouched", Log.ToString());
        Assert.Null(TacticsApi.Mind(Creature("Draugr", new Vector3(0, 0, 5))));
    }
}
