/*
 * Stand-in for the one member that the loader's own Harmony build has and the served Lib.Harmony
 * package lacks: UnpatchSelf, which hands on to UnpatchAll for this instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
