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
                int code = (marked >> CodeShift) & MaxCode;
                // A marked action whose code has no handler here goes to the game like any other.
                if ((marked & Marker) != 0 && Handlers.TryGetValue(code, out var handler)) {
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
