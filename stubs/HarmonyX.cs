// Stand-in for the one member of HarmonyX (the Harmony fork the mod loader ships) that the code uses
// and Lib.Harmony lacks: Harmony.PatchAll(Type), which patches the methods one annotated class names.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches of one [HarmonyPatch] class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) =>
            harmony.CreateClassProcessor(type).Patch();
    }
}
