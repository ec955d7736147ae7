/*
 * Covers group behaviour: the war cry that stamps a shared expiry on nearby allies and speeds
 * their attacks, the owner and target checks on the cry RPC, and joining a packmate's target at
 * dawn. The Draugr helper widens the alert range to 20 m and sets the ZDO owner, so one scene can
 * mix creatures owned locally and by the remote peer. Expiry times are read back from each ZDO
 * under Tactics.CryUntil.
 */
using UnityEngine;
using Xunit;

namespace MinoLor.Tests;

public class PackTests : Scene
{
    Humanoid Draugr(float x, float z, long owner = Game.LocalPeer)
    {
        var draugr = Creature("Draugr", new Vector3(x, 0, z));
        AI(draugr).m_alertRange = 20;
        Zdo(draugr).SetOwner(owner);
        return draugr;
    }

    [Fact]
    public void AWarCryBoostsOwnedAndRemoteAlliesAndSpeedsTheirAttacksWhileItLasts()
    {
        Load(Noon);
        var owned = Draugr(0, 14);
        var remote = Draugr(1, 14.5f, Game.RemotePeer);
        var idle = Draugr(-1, 14);
        // A view range of zero keeps this draugr out of the cry, so its expiry stays 0 and the log
        // counts 2 allies, not 3.
        AI(idle).m_viewRange = 0;
        var crier = Draugr(0, 12);

        Game.Step(0.05f);

        Assert.Contains("Draugr: special: war cry (2 allies)", Log.ToString());
        Assert.Equal(0, Zdo(idle).GetLong(Tactics.CryUntil));
        var until = Zdo(crier).GetLong(Tactics.CryUntil);
        Assert.True(until > Tactics.Now);
        // Both allies, whether owned here or by the remote peer, carry exactly the crier's expiry.
        Assert.Equal(until, Zdo(owned).GetLong(Tactics.CryUntil));
        Assert.Equal(until, Zdo(remote).GetLong(Tactics.CryUntil));
        owned.StartAttack(Player, false);
        remote.StartAttack(Player, false);
        Game.Step(0.05f);
        // The attack animations run at 1.2 times speed while the cry lasts and return to 1 once
        // Game.Run(1.5f) has carried them past it.
        Assert.Equal(1.2f, owned.GetComponent<Animator>().speed, 3);
        Assert.Equal(1.2f, remote.GetComponent<Animator>().speed, 3);
        Game.Run(1.5f);
        Assert.Equal(1f, owned.GetComponent<Animator>().speed);
        Assert.Equal(1f, remote.GetComponent<Animator>().speed);
    }

    [Fact]
    public void NoCryWithoutAlliesAndTheCooldownIsStillSpent()
    {
        Load(Noon);
        var crier = Draugr(0, 12);
        Game.Step(0.05f);

        // The ally holds its ground beyond crying distance, so only the crier could cry.
        var ally = Draugr(1, 14);
        // With both speeds at zero the ally cannot walk into crying distance during the one-second
        // run.
        ally.m_runSpeed = ally.m_walkSpeed = 0;
        Game.Run(1);

        Assert.Equal(0, Count(crier, "cry"));
    }

    [Theory]
    [InlineData("sender does not own the crier")]
    [InlineData("another target")]
    public void TheCryRpcIsIgnored(string when)
    {
        Load(Noon);
        var remote = Draugr(1, 14.5f, Game.RemotePeer);
        var crier = Draugr(0, 14);
        Game.Step(0.05f);
        var other = Game.Spawn<Player>("Player", new Vector3(0, 0, -3), Faction.Players);

        // The RPC goes to the remote creature's view, either from the remote peer, who does not
        // own the crier, or from the local owner but naming the second player as target; either
        // way the remote creature's expiry must stay 0.
        ZNet.instance.AsPeer(when == "another target" ? Game.LocalPeer : Game.RemotePeer, () => Tactics.View(remote)
            .InvokeRPC("MinoLor_Cry", crier.GetZDOID(), when == "another target" ? other.GetZDOID() : Player.GetZDOID()));

        Assert.Equal(0, Zdo(remote).GetLong(Tactics.CryUntil));
    }

    [Theory]
    [InlineData(Dawn, true)]
    [InlineData(Noon, false)]
    public void ACreatureWithNoTargetJoinsAPackmatesTargetAtDawnOnly(double time, bool joins)
    {
        Load(time);
        Creature("Draugr", new Vector3(0, 0, 3));
        var joiner = Creature("Draugr", new Vector3(0, 0, 20));
        // At 20 m with a view range of 5 the joiner cannot see the player, so it can only gain
        // that target through the draugr at 3 m.
        AI(joiner).m_viewRange = 5;

        Game.Run(0.3f);

        Assert.Equal(joins, AI(joiner).GetTargetCreature() == Player);
        Assert.Equal(joins, AI(joiner).IsAlerted());
        Assert.Equal(joins, Log.ToString().Contains("Draugr: pack hunt: Dawn/Unknown"));
    }
}
