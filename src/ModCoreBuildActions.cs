using System;
using System.Runtime.InteropServices;

namespace MelsaNex.ModCore;

public static partial class ModCore
{
    public static partial class BuildActions
    {
        /// <summary>
        /// The detour of BuildData.DoAction. A repair action whose building id carries the marker
        /// goes to the handler of its code with the plain id; every other action goes to the game.
        /// </summary>
        private static byte DoAction(IntPtr self, IntPtr action, IntPtr method)
        {
            // Only a repair action carries a building id at ActionBuildingId.
            if (action != IntPtr.Zero && Marshal.ReadInt32(action, ActionType) == RepairAction) {
                int marked = Marshal.ReadInt32(action, ActionBuildingId);
                if ((marked & Marker) != 0) {
                    int code = (marked >> CodeShift) & MaxCode;
                    // A marked id is no building of the game's, so it never reaches the game, not
                    // even when this player has no handler for its code.
                    if (!Handlers.TryGetValue(code, out var handler)) {
                        CoreLog.Once("buildactions:code" + code, "build actions: no handler for code " + code + "; its actions are dropped");
                        return 0;
                    }
                    // An exception must not escape into the game's native code: it is logged and
                    // the action reported as failed.
                    try {
                        return handler(new DiceKingdoms.Game.BuildData(self), marked & IdMask) ? (byte)1 : (byte)0;
                    } catch (Exception e) {
                        CoreLog.Error("build actions: the handler of code " + code + " (" + Owners[code] + ") failed: " + e);
                        return 0;
                    }
                }
            }
            return _original(self, action, method);
        }
    }
}
