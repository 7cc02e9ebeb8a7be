using BepInEx.Configuration;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Utility;

// The mod-author API. One line starts everything:  ModCore.Init();
namespace MelsaNex.ModCore;

public static partial class ModCore
{
    /// <summary>
    /// Every public entry point calls Core.Ensure, so calling Init more than once is harmless.
    /// </summary>
    public static void Init() => Core.Ensure();  // Safe any time / any number of times.

    /// <summary>
    /// Builds made from the building menu. A mod registers a handler under a
    /// code (0..63), and an order for that code is sent through the game's
    /// repair action with the code marked into the building id.
    /// </summary>
    public static partial class BuildActions
    {
        /// <summary>A mod's handler for the build actions of one code.</summary>
        public delegate bool Handler(DiceKingdoms.Game.BuildData data, int buildingId);

        /// <param name="code">0..63.</param>
        public static bool Register(int code, string owner, Handler handler)
        {
            Core.Ensure();
            // The code must fit the six bits 24..29, so only 0..63 is accepted. A null handler is
            // refused here too.
            if (code < 0 || code > MaxCode || handler == null) {
                CoreLog.Error("build actions: code " + code + " (" + owner + ") is not 0.." + MaxCode);
                return false;
            }
            // The first registration of a code wins. A later mod asking for the same code is
            // refused and does not replace it.
            if (Handlers.ContainsKey(code)) {
                CoreLog.Error("build actions: code " + code + " is already used by " + Owners[code] + "; " + owner + " was refused");
                return false;
            }
            Handlers[code] = handler;
            // Owners is only used in log lines. A null owner is shown as "?".
            Owners[code] = owner ?? "?";
            // Hook detours only once, however many codes are registered.
            Hook();
            CoreLog.Info("build actions: code " + code + " = " + Owners[code]);
            return true;
        }

        /// <summary>Send an action from the UI (e.g. a context-menu entry).</summary>
        public static bool Plan(DiceKingdoms.Game.BuildData data, int code, int buildingId)
        {
            Core.Ensure();
            // Nothing is sent for an unregistered code or for an id that needs more than the lower
            // 24 bits.
            if (data == null || !Handlers.ContainsKey(code) || (buildingId & ~IdMask) != 0) return false;
            // Example: id 5 with code 3 gives 5 | 1073741824 | 50331648 = 1124073477.
            int marked = buildingId | Marker | (code << CodeShift);
            // The same 32 bits are read as the game's Building.Id, so the marker and code bits
            // reach DoAction unchanged through RepairBuilding.
            var id = Unsafe.As<int, DiceKingdoms.Game.Building.Id>(ref marked);
            return data.RepairBuilding(id);
        }

        // BuildingId value: bit 30 on marks a mod action, bits 24..29 are the
        // code (0..63), the lower 24 bits are the building id (< 16777216).
        const int Marker = 1 << 30, CodeShift = 24, MaxCode = 63, IdMask = (1 << CodeShift) - 1;
        const int RepairAction = 0, ActionType = 0, ActionBuildingId = 12;
        static readonly Dictionary<int, Handler> Handlers = new Dictionary<int, Handler>();
        static readonly Dictionary<int, string> Owners = new Dictionary<int, string>();

        // The game's handler (BuildData.DoAction), in IL2CPP calling convention.
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate byte DoActionFn(IntPtr self, IntPtr action, IntPtr method);

        private static DoActionFn _hook;           // must live as long as the hook
        private static DoActionFn _original;       // the game's own DoAction
        private static object _detour;             // the INativeDetour, kept alive
        private static bool _hooked;

        /// <summary>
        /// Detours BuildData.DoAction once, through the game's native method pointer.
        /// </summary>
        private static void Hook()
        {
            // _hooked is set before the attempt, so a failed hook is not retried. Later
            // registrations still succeed, but their actions never reach a handler.
            if (_hooked) return;
            _hooked = true;
            try {
                var method = typeof(DiceKingdoms.Game.BuildData).GetMethod("DoAction");
                // Reads the native method pointer from the IL2CPP method-info field that
                // Il2CppInterop generated for DoAction.
                IntPtr target = System.Runtime.InteropServices.Marshal.ReadIntPtr(
                    (IntPtr)Il2CppInterop.Common.Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method).GetValue(null)
                );
                // Kept in a static field so the garbage collector cannot collect the delegate
                // while native code still calls it.
                _hook = DoAction;   // keep this delegate alive
                _detour = BepInEx.Unity.IL2CPP.Hook.INativeDetour.CreateAndApply(target, _hook, out _original);
                CoreLog.Info("build actions: listening to the game's build actions");
            } catch (Exception e) {
                CoreLog.Error("build actions: hook failed, mod build actions will not work: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Building limits: a source set by SetLimits, else a limit one building
    /// suggests for itself.
    /// </summary>
    public static class Buildings
    {
        private static readonly Dictionary<int, int> Suggested = new Dictionary<int, int>();
        private static readonly Dictionary<int, LobbyRule<bool>> SuggestedWhile = new Dictionary<int, LobbyRule<bool>>();

        /// <summary>
        /// A limit one building suggests for itself: used only while the limits
        /// source gives no limit for that building.
        /// </summary>
        public static void SuggestLimit(DiceKingdoms.Game.BuildingTypeName type, int limit)
            => SuggestLimit(type, limit, null);

        /// <param name="rule">
        /// A lobby rule the suggestion is tied to: in effect only while the rule is on
        /// and everyone has it.
        /// </param>
        public static void SuggestLimit(DiceKingdoms.Game.BuildingTypeName type, int limit, LobbyRule<bool> rule)
        {
            Core.Ensure();
            // A negative limit is stored as 0, which means no limit.
            Suggested[(int)type] = Math.Max(0, limit);
            // Suggesting again without a rule removes an earlier tie to a rule.
            if (rule != null) SuggestedWhile[(int)type] = rule;
            else SuggestedWhile.Remove((int)type);
            BuildingLimitHooks.Install();
            CoreLog.Info("buildings: limit for building " + (int)type + " (" + type + "): "
                         + (limit <= 0 ? "none" : limit.ToString()) + (rule != null ? " while the rule '" + rule.Key + "' is on" : ""));
        }

        /// <summary>The limit this building suggests for itself (0 = none).</summary>
        public static int SuggestedLimit(DiceKingdoms.Game.BuildingTypeName type)
            => Suggested.TryGetValue((int)type, out var l) ? l : 0;
        private static int SuggestedNow(DiceKingdoms.Game.BuildingTypeName type)
        {
            var l = SuggestedLimit(type);
            // A suggestion that is not tied to a rule always applies. A tied one applies only
            // while its rule is on and every player has it; otherwise the result is 0.
            if (l <= 0 || !SuggestedWhile.TryGetValue((int)type, out var rule)) return l;
            return rule.Value && BuiltInChanges.EveryoneHas(rule) ? l : 0;
        }

        /// <summary>Every limit from this source; null for a building falls back to its suggestion.</summary>
        public static void SetLimits(string owner, Func<DiceKingdoms.Game.BuildingTypeName, int?> limits)
        {
            Core.Ensure();
            // There is one source at a time. A later SetLimits replaces the earlier one, whoever
            // set it.
            _source = limits;
            BuildingLimitHooks.Install();
            CoreLog.Info("buildings: limits set by " + (owner ?? "?"));
        }
        private static Func<DiceKingdoms.Game.BuildingTypeName, int?> _source;

        /// <summary>The limit everything reads: the source's, else the suggestion; never negative.</summary>
        public static int LimitOf(DiceKingdoms.Game.BuildingTypeName type)
        {
            // The source and the suggestions are both asked about the base type, so an upgrade
            // shares its base building's limit.
            var b = BaseOf(type);
            int? v = null;
            // A throwing source is logged once and treated like a null answer, so the suggestion
            // is used.
            try { v = _source?.Invoke(b); }
            catch (Exception ex) { CoreLog.Once("buildings:source", "buildings: the limits source failed: " + ex.Message); }
            // Only null falls back to the suggestion: a source answer of 0 wins over a suggested
            // limit. Negative answers become 0.
            return Math.Max(0, v ?? SuggestedNow(b));
        }

        /// <summary>How many of these buildings there are on an island (upgrades count as this one).</summary>
        public static int CountOn(DiceKingdoms.Game.Island island, DiceKingdoms.Game.BuildingTypeName type)
            => BuildingLimitHooks.Count(island?.grid, BaseOf(type));

        /// <summary>The building a type is upgraded from, or the type itself.</summary>
        public static DiceKingdoms.Game.BuildingTypeName BaseOf(DiceKingdoms.Game.BuildingTypeName type)
            => BuildingLimitHooks.BaseOf(type);

    }
}
