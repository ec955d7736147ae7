using System;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MinoLor.Tests;

public class ClimateTests : Scene
{
    const double Summer = Day * 12, Winter = Day * 32;

    /// <summary>
    /// Runs after the game's AI update and before MinoLor restores the values: records them and,
    /// when asked, changes the view range as other code might.
    /// </summary>
    static class During
    {
        internal static (float View, float Alert, float Interval) Seen;
        internal static float? ChangeView;

        static void Postfix(MonsterAI __instance)
        {
            Seen = (__instance.m_viewRange, __instance.m_alertRange, __instance.m_minAttackInterval);
            if (ChangeView is { } view) __instance.m_viewRange = view;
        }
    }

    MonsterAI UpdateWatched(float? changeView)
    {
        Load(Summer + 1080, typeof(Seasons.SeasonsPlugin));
        var ai = AI(Creature("Draugr", new Vector3(0, 0, 12)));
        ai.m_viewRange = 10;
        ai.m_minAttackInterval = 3;
        During.ChangeView = changeView;
        var harmony = new Harmony("tests.during");
        harmony.Patch(AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.UpdateAI)),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(During), "Postfix"), Priority.First));
        // Unpatching in finally keeps the extra postfix from reaching later tests, even if the
        // step throws.
        try { Game.Step(0.05f); }
        finally { harmony.UnpatchSelf(); }
        return ai;
    }

    [Fact]
    public void AnAiUpdateAtNightInSummerRunsScaledAndLeavesTheValuesAsTheyWere()
    {
        var ai = UpdateWatched(null);

        // 13 is 10 × 1.30 and 2 is 3 / 1.50, which match the sight and pressure factors in the
        // logged line below.
        Assert.Equal((13f, 13.5f, 2f), During.Seen);
        Assert.Equal(Player, ai.GetTargetCreature());
        Assert.True(ai.IsAlerted());
        Assert.Equal((10f, 9f, 3f), (ai.m_viewRange, ai.m_alertRange, ai.m_minAttackInterval));
        Assert.Contains("season=1 (Seasons API)", Log.ToString());
        Assert.Contains("Draugr: Night/Summer: sight x1.30, pressure x1.50, guard x0.90, hunt 0.00", Log.ToString());
    }

    [Fact]
    public void AValueChangedMeanwhileByOtherCodeIsKept()
    {
        var ai = UpdateWatched(50);

        // The view range keeps the 50 written during the update, while the alert range, which
        // nothing overwrote, goes back to 9.
        Assert.Equal((50f, 9f), (ai.m_viewRange, ai.m_alertRange));
    }

    [Theory]
    [InlineData(0.1, "Night")]
    [InlineData(0.215, "Dawn")]
    [InlineData(0.285, "Day")]
    [InlineData(0.715, "Dusk")]
    [InlineData(0.785, "Night")]
    public void TheDayFractionGivesThePhase(double fraction, string phase)
    {
        Load(Day * 10 + fraction * Day);

        Assert.Equal(phase, Climate.Read(Family.Draugr).Day.ToString());
    }

    [Fact]
    public void WinterIsAHuntingSeasonForWolvesAndDrakesAndADefensiveOneForTheRest()
    {
        Load(Winter + 600, typeof(Seasons.SeasonsPlugin));

        var wolf = Climate.Read(Family.Wolf);
        var draugr = Climate.Read(Family.Draugr);

        Assert.Equal(SeasonPhase.Winter, wolf.Season);
        Assert.Equal((1f, 1.3f, 1f, 1f), (wolf.Hunt, wolf.Guard, wolf.Pressure, wolf.Hunger));
        // Rounding to three places absorbs float error in the products, so exact literals can be
        // compared.
        Assert.Equal((0f, 1.65f, 0.85f, 1.55f), (draugr.Hunt, (float)Math.Round(draugr.Guard, 3),
            (float)Math.Round(draugr.Pressure, 3), (float)Math.Round(draugr.Hunger, 3)));
    }

    [Fact]
    public void TheSeasonComesFromTheAddOnAndIsKeptForASecond()
    {
        Load(Summer + 600, typeof(Seasons.SeasonsPlugin));
        Assert.Equal(SeasonPhase.Summer, Climate.Read(Family.Draugr).Season);

        ZNet.instance.m_netTime = Winter + 600;
        // Moving only the network clock does not change the season yet; the reading is refreshed
        // after Time.time advances by a second.
        Assert.Equal(SeasonPhase.Summer, Climate.Read(Family.Draugr).Season);
        Time.time += 1;
        Assert.Equal(SeasonPhase.Winter, Climate.Read(Family.Draugr).Season);
    }

    /// <summary>
    /// It is registered under MinoLor's Seasons id but has no seasonState, so the API lookup finds
    /// nothing.
    /// </summary>
    [BepInEx.BepInPlugin(Plugin.Seasons, "Seasons", "0.1.0")]
    public sealed class SeasonsWithoutApi : BepInEx.BaseUnityPlugin { }

    [Fact]
    public void ASeasonsAddOnWithoutItsApiIsReportedUnavailable()
    {
        Load(Summer + 600, typeof(SeasonsWithoutApi));

        Assert.Contains("[Warning:   MinoLor] Seasons installed but its current-season API was not found", Log.ToString());
        Assert.Contains("season=1 (unavailable)", Log.ToString());
        Assert.Equal(SeasonPhase.Unknown, Climate.Read(Family.Draugr).Season);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheSeasonIsUnknownWithoutTheAddOnOrWithTheSeasonFeatureOff(bool addOn)
    {
        if (addOn) Load(Summer + 600, typeof(Seasons.SeasonsPlugin));
        else Load(Summer + 600);
        // Both cases end Unknown: with the add-on the feature is turned off, and without it the
        // feature is turned on but has no source.
        Plugin.Instance.Season.Enabled.Value = !addOn;

        Assert.Equal(SeasonPhase.Unknown, Climate.Read(Family.Draugr).Season);
        // The feature is changed after Load, so the "(Seasons API)" log line depends only on
        // whether the add-on was loaded.
        Assert.Equal(addOn, Log.ToString().Contains("(Seasons API)"));
    }
}
