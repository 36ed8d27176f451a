// Stand-in for HarmonyX's Harmony.UnpatchSelf, the one HarmonyX member this plugin calls, as an
// extension over Lib.Harmony; not HarmonyX.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony id applied, and no other id's.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
