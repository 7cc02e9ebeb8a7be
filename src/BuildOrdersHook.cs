/*
 * Wraps the game's reading of its AI build orders. The prefix lets BuildOrders prepare
 * replacements first, and the finalizer has them restored afterwards, whether the read succeeded
 * or threw. If preparing fails, the error is only logged and the game reads its own lists.
 */
using DiceKingdoms.Game;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MelsaNex.ModCore
{
    /// The AI's build orders: replacements are prepared before the game reads
    /// its own and restored afterwards.
    [HarmonyPatch(typeof(AIPlay), nameof(AIPlay.InitBuildOrders))]
    internal static class BuildOrdersHook
    {
        [HarmonyPrefix]
        public static void Prefix(AIPlay __instance)
        {
            try { BuildOrders.Prepare(__instance); }
            catch (System.Exception exception)
                { CoreLog.Error("build orders: could not check them, the game reads its own: " + exception); }
        }

        /// The game must still get the exception.
        [HarmonyFinalizer]
        public static System.Exception Finalizer(AIPlay __instance, System.Exception __exception)
        {
            try { BuildOrders.Restore(__instance); }
            catch (System.Exception exception)
                { CoreLog.Once("bo:restore", "build orders restore: " + exception.Message); }

            if (__exception != null)
            {
                CoreLog.Error("the game could not read its AI build orders " +
                    "(the AI cannot choose one): " + __exception.Message);
            }

            // Harmony rethrows whatever a finalizer returns, and null means the read went through.
            return __exception;
        }
    }
}
