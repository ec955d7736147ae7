/*
 * Stand-in for the one HarmonyX member missing from the served Lib.Harmony: UnpatchSelf.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes every patch made under this instance's id, and no other.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
