/*
 * Checks the creatures' manoeuvres: sidesteps from a drawn bow or a heavy windup, lunges, thrown
 * rocks, feint step-backs, night stalking and the gate on attacks. The current manoeuvre, its
 * point and the last special are read from keys on the creature's ZDO through the Scene helpers,
 * and counters such as "n_dodge" show how often each was chosen. Rolls fixes the random draws
 * before time moves on with Game.Step or Game.Run.
 */
using UnityEngine;
using Xunit;

namespace MinoLor.Tests;

public class TacticsTests : Scene
{
    /// <summary>
    /// The player draws a bow at the creature.
    /// </summary>
    void DrawBowAt(Character creature)
    {
        // Equipping the bow, holding the attack and looking at the creature is how these tests
        // present a drawn bow.
        Player.EquipItem(Game.Item("Bow", ItemDrop.ItemData.ItemType.Bow, 30, 20).GetComponent<ItemDrop>().m_itemData);
        Player.m_attackHold = true;
        Player.SetLookDir(creature.transform.position - Player.transform.position);
    }

    [Fact]
    public void ADrawnBowMakesAnAlertedCreatureSidestepToTheMirroredSideWhenTheFirstIsBlocked()
    {
        Load(Noon);
        // The wall at x 1.5 spans z from -7 to 23 and rises 3 m, so it covers the draugr's +x side
        // along its whole stretch.
        var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("static_solid") };
        wall.AddComponent<BoxCollider>().size = new Vector3(0.5f, 3, 30);
        wall.transform.position = new Vector3(1.5f, 1.5f, 8);
        var draugr = Creature("Draugr", new Vector3(0, 0, 8));
        DrawBowAt(draugr);
        Rolls(0.25f, 0.3f);

        Game.Run(0.4f);

        Assert.Equal(Move.Dodge, Manoeuvre(draugr));
        // The move point is expected at x -2.5, on the side away from the wall.
        Assert.Equal(-2.5f, Zdo(draugr).GetVec3(Tactics.Key("move_point"), Vector3.zero).x, 2);
        Assert.Contains("Draugr: dodge: drawn bow", Log.ToString());
        // Sixty 0.05 s steps, about 3 s of the bow kept on the draugr, must still yield a single
        // dodge.
        for (var frame = 0; frame < 60; frame++)
        {
            Player.SetLookDir(draugr.transform.position - Player.transform.position);
            Game.Step(0.05f);
        }
        Assert.Equal(1, Count(draugr, "dodge"));
    }

    [Theory]
    [InlineData("Troll", 8, false)]
    [InlineData("SeekerSoldier", 8, false)]
    [InlineData("Draugr", 5, true)]
    [InlineData("Draugr", 7, false)]
    public void TrollsAndSoldiersNeverDodgeAndAHeavyWindupCountsOnlyWithinReach(string name, float distance, bool dodges)
    {
        Load(Noon);
        var creature = Creature(name, new Vector3(0, 0, distance));
        // For the draugr a secondary attack aimed down +z is the heavy windup; it is expected to
        // dodge at 5 m but not at 7 m, outside reach.
        if (name == "Draugr")
        {
            Player.SetLookDir(Vector3.forward);
            Player.StartAttack(creature, secondaryAttack: true);
        }
        else DrawBowAt(creature);
        Rolls(0.25f, 0.3f);

        Game.Run(0.4f);

        Assert.Equal(dodges ? 1 : 0, Count(creature, "dodge"));
    }

    [Fact]
    public void AMeleeCreatureJustOutsideReachLungesAndStrikes()
    {
        Load(Noon);
        var draugr = Creature("Draugr", new Vector3(0, 0, 4.5f));

        Game.Run(1);

        Assert.Contains("Draugr: lunge: rush", Log.ToString());
        Assert.Contains("Draugr: special: lunge strike", Log.ToString());
        Assert.Equal(1, Count(draugr, "lunge"));
        Assert.Equal(Special.Lunge, LastSpecial(draugr));
    }

    [Fact]
    public void AGreydwarfBeyondMeleeReachThrowsARockCopiedFromTheRockAsset()
    {
        Load(Noon);
        var greydwarf = Creature("Greydwarf", new Vector3(0, 0, 10), damage: 10, Faction.ForestMonsters);
        AI(greydwarf).Alert();

        Game.Step(0.05f);

        var attack = Tactics.CurrentAttack(greydwarf);
        Assert.Equal(Attack.AttackType.Projectile, attack.m_attackType);
        Assert.Equal("Greydwarf_throw_projectile", attack.m_attackProjectile.name);
        // The 0.8 multiplier matches the default rock strength checked in the load test.
        Assert.Equal((20f, 0.8f), (attack.m_projectileVel, attack.m_damageMultiplier));
        Assert.Equal(1, Count(greydwarf, "rock"));
        Game.Run(0.6f);
        // The 10-damage rock at 0.8 deals 8, leaving the player at 92.
        Assert.Equal(92, Player.GetHealth(), 3);
    }

    [Fact]
    public void ADraugrAboutToAttackStepsBackThenStrikesOncePerCooldown()
    {
        Load(Noon);
        var draugr = Creature("Draugr", new Vector3(0, 0, 2));
        // Three draws near 0.3 are fixed; over 5 s one feint and at least two attacks are
        // expected.
        Rolls(0.3f, 0.3f, 0.3f);

        Game.Run(5);

        Assert.Contains("Draugr: feint: step back", Log.ToString());
        Assert.Contains("Draugr: special: feint strike", Log.ToString());
        Assert.Equal(1, Count(draugr, "feint"));
        Assert.True(Count(draugr, "attack") >= 2);
    }

    /// <summary>
    /// At the given time, an unalerted draugr 8 m behind the player, after its first update.
    /// </summary>
    Humanoid Stalker(double time = Night)
    {
        Load(time);
        var draugr = Creature("Draugr", new Vector3(0, 0, -8));
        // An alert range of 3 m leaves the draugr 8 m away unalerted, so its first update can
        // choose to stalk rather than engage.
        AI(draugr).m_alertRange = 3;
        Game.Step(0.05f);
        return draugr;
    }

    [Fact]
    public void AtNightACreatureStalksATargetFacingAwayThenBurstsIntoARush()
    {
        var draugr = Stalker();

        Assert.Equal(Move.Stalk, Manoeuvre(draugr));
        Assert.Equal(1, Count(draugr, "ambush"));
        Game.Step(0.05f);
        // The draugr is expected not to run while it stalks.
        Assert.False(Field<bool>(draugr, "m_run"));
        Game.Run(1);
        Assert.True(AI(draugr).IsAlerted());
        Assert.Contains("Draugr: night ambush: burst", Log.ToString());
    }

    [Fact]
    public void ByDayTheSameCreatureSeesItsTargetButDoesNotStalk()
    {
        var draugr = Stalker(Noon);

        Assert.Equal(Player, AI(draugr).GetTargetCreature());
        Assert.Equal(Move.None, Manoeuvre(draugr));
    }

    [Fact]
    public void AManoeuvreEndsWhenItsTargetChanges()
    {
        var draugr = Stalker();
        Assert.Equal(Move.Stalk, Manoeuvre(draugr));

        // SetTarget is private on MonsterAI, so the helper calls it by reflection; a second player
        // 4 m beyond the draugr becomes the new target.
        SetTarget(AI(draugr), Game.Spawn<Player>("Player", new Vector3(0, 0, -12), Faction.Players));
        Game.Step(0.05f);

        Assert.Equal(Move.None, Manoeuvre(draugr));
    }

    [Theory]
    [InlineData("none", true)]
    [InlineData("dead", false)]
    [InlineData("ghost", false)]
    [InlineData("revive down", false)]
    [InlineData("manoeuvre", false)]
    public void AttacksOnInvalidTargetsAreCancelledAndRegularAttacksHeldDuringAManoeuvre(string state, bool attacks)
    {
        Load(Noon);
        var greydwarf = Creature("Greydwarf", new Vector3(0, 0, 2), faction: Faction.ForestMonsters);
        if (state == "dead") Player.Damage(new HitData { m_damage = { m_blunt = 1000 } });
        Player.m_ghostMode = state == "ghost";
        // The "revive down" case writes 1 under that key on the player's ZDO, and the attack is
        // expected to be refused.
        if (state == "revive down") Zdo(Player).Set("calvetro.talverixrevive.until".GetStableHashCode(), 1L);
        // Marking a rush as the current manoeuvre must hold back the regular attack even though
        // the target is valid.
        if (state == "manoeuvre") Zdo(greydwarf).Set(Tactics.Key("move"), (int)Move.Rush);

        // DoAttack's result and the creature's attack state must agree, and only the "none" case
        // attacks.
        Assert.Equal(attacks, DoAttack(AI(greydwarf), Player));
        Assert.Equal(attacks, greydwarf.InAttack());
    }
}
