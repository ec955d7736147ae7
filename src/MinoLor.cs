/*
 * Five internal enums, each starting at zero with a fallback or neutral member, so an unset field
 * reads as Other, None, Unknown or Day.
 */
namespace MinoLor
{
    internal enum Family
    {
        Other,
        Greydwarf,
        Troll,
        Skeleton,
        Draugr,
        Fuling,
        Dverger,
        Soldier,
        Charred,
        Wolf,
        Drake,
    }

    internal enum Move
    {
        None,
        Dodge,
        Stalk,
        Rush,
        FeintBack,
        FeintStrike,
    }

    internal enum Special
    {
        None,
        Rock,
        Lunge,
        Feint,
    }

    internal enum SeasonPhase
    {
        Unknown,
        Spring,
        Summer,
        Fall,
        Winter,
    }

    /// <summary>
    /// Day is first, so default(DayPhase) is Day.
    /// </summary>
    internal enum DayPhase
    {
        Day,
        Dawn,
        Dusk,
        Night,
    }
}
