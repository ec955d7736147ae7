/*
 * Stand-in for the seasons add-on registered as shudnal.Seasons, which is not served: a plugin with
 * the public static seasonState, whose GetCurrentSeason() works out the season from the game's day,
 * a set number of days each.
 */
using BepInEx;

namespace Seasons
{
    public enum Season { Spring, Summer, Fall, Winter }

    [BepInPlugin("shudnal.Seasons", "Seasons", "1.4.0")]
    public sealed class SeasonsPlugin : BaseUnityPlugin
    {
        public static SeasonState seasonState;

        void Awake() => seasonState = new SeasonState();
        void OnDestroy() => seasonState = null;
    }

    public sealed class SeasonState
    {
        public int m_daysInSeason = 10;

        public Season GetCurrentSeason() => (Season)(EnvMan.instance.GetDay() / m_daysInSeason % 4);
    }
}
