/*
 * Turns the game clock and, when it can be found, another add-on's current season into tactic
 * multipliers for one creature. Bind runs once at startup to locate the season field and getter by
 * reflection. Read then builds an immutable snapshot for one family, and the multiplier properties
 * derive their values from that snapshot and the configured strengths. The season lookup is cached
 * in static fields shared by every creature.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MinoLor
{
    // Two climate signals. Seasons is wired by reflection: nothing references
    // it, so it is not a dependency and may be absent.
    //
    //   Vanilla EnvMan   -> day / night, read from the day fraction it exposes.
    //   Seasons          -> its season, via the API it exposes publicly:
    //                       SeasonState.GetCurrentSeason() of the static seasonState.
    internal readonly struct Climate
    {
        static FieldInfo seasonState;
        static MethodInfo getSeason;
        /// <summary>
        /// Shared season cache: refreshAt is the Time.time after which Read may query again, and
        /// world is the environment instance the cached value belongs to.
        /// </summary>
        static float refreshAt;
        static SeasonPhase currentSeason;
        static EnvMan world;
        internal readonly DayPhase Day;
        internal readonly SeasonPhase Season;
        readonly float dayStrength;
        readonly float seasonStrength;
        /// <summary>
        /// True for wolves and drakes, which treat winter as a hunting season instead of a
        /// defensive one.
        /// </summary>
        readonly bool winterHunter;

        Climate(DayPhase day, SeasonPhase season, float dayStrength,
                float seasonStrength, bool winterHunter)
        {
            Day = day;
            Season = season;
            this.dayStrength = dayStrength;
            this.seasonStrength = seasonStrength;
            this.winterHunter = winterHunter;
        }

        internal static string Bind()
        {
            // Without a plugin registered under Plugin.Seasons, getSeason stays null and every
            // Read reports SeasonPhase.Unknown.
            if (Chainloader.PluginInfos.TryGetValue(Plugin.Seasons, out var info) == false)
                return "absent";
            seasonState = AccessTools.DeclaredField(info.Instance.GetType(), "seasonState");
            getSeason = seasonState == null ? null
                : AccessTools.DeclaredMethod(seasonState.FieldType, "GetCurrentSeason",
                                             Type.EmptyTypes);
            if (getSeason != null) return "Seasons API";

            Plugin.Instance.CompatibilityWarning(
                "Seasons installed but its current-season API was not found; seasonal tactics are inactive.");
            return "unavailable";
        }

        internal static Climate Read(Family family)
        {
            var p = Plugin.Instance;
            var env = EnvMan.instance;
            var day = DayPhase.Day;
            // Example: a day fraction of 0.25 is Dawn, 0.75 is Dusk, 0.5 is Day and 0.1 or 0.9 is
            // Night. With the feature off or no environment, the phase stays Day.
            if (p.TimeOfDay.Amount > 0 && env)
            {
                var fraction = env.GetDayFraction();
                day = fraction < 0.215f || fraction >= 0.785f ? DayPhase.Night
                    : fraction < 0.285f ? DayPhase.Dawn
                    : fraction >= 0.715f ? DayPhase.Dusk
                    : DayPhase.Day;
            }

            var season = SeasonPhase.Unknown;
            if (p.Season.Amount > 0 && env && getSeason != null)
            {
                // The reflective call runs at most once a second, or at once when a new
                // environment instance appears, so many creatures reading in one frame share one
                // lookup.
                if (world != env || Time.time >= refreshAt)
                {
                    world = env;
                    refreshAt = Time.time + 1f;
                    currentSeason = SeasonPhase.Unknown;
                    var state = seasonState.GetValue(null);
                    // The returned season is matched by name to SeasonPhase; a null state leaves
                    // the cache at Unknown.
                    if (state != null)
                        Enum.TryParse(getSeason.Invoke(state, null).ToString(), out currentSeason);
                }
                season = currentSeason;
            }

            // Strengths are copied into the snapshot, so each derived property scales linearly
            // with its configured amount, and a strength of 0 cancels that signal's bonus.
            return new Climate(day, season, p.TimeOfDay.Amount, p.Season.Amount,
                               family == Family.Wolf || family == Family.Drake);
        }

        // Night favours what stalks, guards and ambushes in the dark.
        internal float Night => Day == DayPhase.Night ? dayStrength : 0f;
        // Dawn and dusk favour hunting; winter joins the hunt for cold-adapted species.
        internal float Hunt => (Day is DayPhase.Dawn or DayPhase.Dusk ? dayStrength : 0f)
            + (Season == SeasonPhase.Winter && winterHunter ? seasonStrength : 0f);
        /// <summary>
        /// Example with both strengths 1: a wolf at dusk in winter has Hunt 2 and Sight 1.4, and
        /// any creature at night in fall has Sight 1 + 0.3 + 0.12 = 1.42.
        /// </summary>
        internal float Sight => 1f + 0.3f * Night + 0.2f * Hunt
            + (Season == SeasonPhase.Fall ? 0.12f * seasonStrength : 0f);
        // Daylight strengthens defence; winter strengthens it for all but the hunters.
        internal float Guard => 1f
            + (Day == DayPhase.Day ? 0.3f * dayStrength : -0.1f * Night)
            + (Season == SeasonPhase.Winter && winterHunter == false ? 0.35f * seasonStrength : 0f);
        /// <summary>
        /// Evasion rises only in spring, to 1.35 at full season strength. For comparison, a
        /// non-hunter at midday in winter gets Guard 1 + 0.3 + 0.35 = 1.65.
        /// </summary>
        internal float Evasion => 1f + (Season == SeasonPhase.Spring ? 0.35f * seasonStrength : 0f);
        // Summer and nights add pressure; winter lowers it for all but the hunters.
        internal float Pressure => 1f + 0.25f * Night
            + (Season == SeasonPhase.Summer ? 0.25f * seasonStrength
             : Season == SeasonPhase.Winter && winterHunter == false
                ? -0.15f * seasonStrength : 0f);
        // Short winter food forces earlier hunts for all but the hunters.
        internal float Hunger => 1f + (Season == SeasonPhase.Winter && winterHunter == false
            ? 0.55f * seasonStrength : 0f);
    }
}
