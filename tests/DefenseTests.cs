/*
 * Exercises the guard, parry and guard-break reactions to a player's melee hit on a creature
 * standing 1.5 m in front of the player. Each test loads the world at noon through the base
 * constructor and seeds the random draws with Rolls so the chance checks land where wanted. It
 * then strikes with Hit and reads health, spawned effect clones, the decision log and the
 * per-creature counters kept on the creature's ZDO.
 */
using UnityEngine;
using Xunit;

namespace MinoLor.Tests;

public class DefenseTests : Scene
{
    /// <summary>
    /// Hashed once so the animator's "blocking" flag can be read by hash in the pose test.
    /// </summary>
    static readonly int Blocking = Animator.StringToHash("blocking");

    public DefenseTests() => Load(Noon);

    [Fact]
    public void FrontalHitOnADraugrIsGuardedWithItsShieldAndTheCreatureIsRestored()
    {
        var shield = Game.Item("ShieldBronzeBuckler", ItemDrop.ItemData.ItemType.Shield, 0, 0);
        var shared = shield.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_blockPower = 40;
        shared.m_blockEffect = Game.Effect("vfx_buckler");
        var draugr = Game.Spawn<Humanoid>("Draugr", new Vector3(0, 0, 1.5f), Faction.Undead,
            Game.Item("draugr_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 30, 2), shield);
        // The hit direction runs from the player at the origin towards +z, so facing -z puts the
        // shield straight into the blow; the 35 damage is under the block power of 40, so the
        // expected health stays at 100.
        draugr.transform.rotation = Quaternion.LookRotation(-Vector3.forward);
        Rolls(0.2f, 0.8f);

        Hit(draugr, 35);

        Assert.Equal(100, draugr.GetHealth());
        Assert.NotNull(GameObject.Find("vfx_buckler(Clone)"));
        Assert.Contains("Draugr: block: frontal melee", Log.ToString());
        Assert.Equal(1, Count(draugr, "guard"));
        // Once the guard resolves, the creature's own blocking state is expected to be cleared,
        // with the block timer reset to -1 rather than left running.
        Assert.False(Field<bool>(draugr, "m_blocking"));
        Assert.Equal(-1, Field<float>(draugr, "m_blockTimer"));
    }

    [Theory]
    [InlineData("side")]
    [InlineData("from behind")]
    [InlineData("bow")]
    [InlineData("Greydwarf")]
    [InlineData("cooldown")]
    public void NoGuardWhereTheRulesForbidIt(string rule)
    {
        var draugr = Creature(rule == "Greydwarf" ? "Greydwarf" : "Draugr", new Vector3(0, 0, 1.5f), 30, Faction.Undead,
            rule == "bow" ? ItemDrop.ItemData.ItemType.Bow : ItemDrop.ItemData.ItemType.OneHandedWeapon);
        // Facing +x makes the +z hit come from the side; the "from behind" case instead passes a
        // -z hit direction, the same way the creature already faces.
        if (rule == "side") draugr.transform.rotation = Quaternion.LookRotation(Vector3.right);
        // Four draws cover the two hits of the cooldown case; that case's guarded first hit shows
        // a 0.1 draw allows a guard, so each other missed guard is down to its rule.
        Rolls(0.1f, 0.8f, 0.1f, 0.8f);

        // In the cooldown case the first hit is guarded (count 1) and the second lands inside the
        // cooldown, which is why health still ends at 75 after two hits of 25.
        if (rule == "cooldown") Hit(draugr, 25);
        Hit(draugr, 25, rule == "from behind" ? -Vector3.forward : null);

        Assert.Equal(75, draugr.GetHealth());
        Assert.Equal(rule == "cooldown" ? 1 : 0, Count(draugr, "guard"));
    }

    [Fact]
    public void ACreatureWithoutAUsableBlockerGuardsWithAFallbackBuiltFromItsWeapon()
    {
        // The weapon's 50 damage exceeds the 44 hit, so the whole blow is expected to be absorbed
        // without a stagger.
        var draugr = Creature("Draugr", new Vector3(0, 0, 1.5f), damage: 50);
        Rolls(0.2f, 0.8f);

        Hit(draugr, 44);

        Assert.Equal(100, draugr.GetHealth());
        Assert.False(draugr.IsStaggering());
        Assert.NotNull(GameObject.Find("vfx_blocked(Clone)"));
    }

    [Fact]
    public void AParryBorrowsThePlayersPerfectBlockEffectAndGivesItBack()
    {
        var draugr = Creature("Draugr", new Vector3(0, 0, 1.5f));
        var own = draugr.m_perfectBlockEffect;
        Player.m_perfectBlockEffect = Game.Effect("vfx_perfectblock");
        // Only the second draw differs from the guard tests, 0.1 instead of 0.8, and this hit is
        // expected to become a parry.
        Rolls(0.2f, 0.1f);

        Hit(draugr, 50);

        Assert.NotNull(GameObject.Find("vfx_perfectblock(Clone)"));
        // The creature's own effect must be the same reference after the parry, so the player's
        // effect is only borrowed for it.
        Assert.Same(own, draugr.m_perfectBlockEffect);
        Assert.Equal(100, draugr.GetHealth());
        Assert.True(Player.IsStaggering());
        Assert.Contains("Draugr: parry: stagger sent to Player", Log.ToString());
        Assert.Equal(1, Count(draugr, "parry"));
    }

    [Fact]
    public void AGuardThatCannotHoldTheHitIsBroken()
    {
        var draugr = Creature("Draugr", new Vector3(0, 0, 1.5f));
        Rolls(0.2f, 0.8f);

        // The expected 50 equals 100 less the 50 by which the 80 hit exceeds the default weapon
        // damage of 30.
        Hit(draugr, 80);

        Assert.Equal(50, draugr.GetHealth());
        Assert.Equal(1, Count(draugr, "guard_broken"));
        Assert.Contains("Draugr: guard broken", Log.ToString());
    }

    [Fact]
    public void TheBlockPoseIsClearedByUpdateBlockOnceItExpires()
    {
        var draugr = Creature("Draugr", new Vector3(0, 0, 1.5f));
        var animator = draugr.GetComponent<Animator>();
        Rolls(0.2f, 0.8f);

        Hit(draugr, 25);
        Assert.True(animator.GetBool(Blocking));
        // Together the two runs show the pose outlasts 0.2 s but is gone by 0.5 s.
        Game.Run(0.2f);
        Assert.True(animator.GetBool(Blocking));
        Game.Run(0.3f);
        Assert.False(animator.GetBool(Blocking));
    }
}
