/*
 * Exposes lobby state, the shared rules, rule groups and per-player values, and raises events when
 * they change. Each rule builder captures the calling mod and hands LobbyRuleRegistry a factory
 * plus two converters: one writes a value as a string, and one parses a string into an (ok, value)
 * pair. Number and Choice clamp both the default and any parsed value to their range. Each event
 * is raised one handler at a time, so a handler that throws is logged and the rest still run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelsaNex.ModCore;

public static partial class ModCore
{
    /// <summary>The lobby: its members, the rules every player shares, groups and per-player values.</summary>
    public static class Lobby
    {
        /// <summary>
        /// Backing delegate for Changed, so that subscribing can call Core.Ensure first.
        /// </summary>
        private static Action _changed;

        public static bool InLobby { get { Core.Ensure(); return LobbyState.InLobby; } }
        public static bool IsHost { get { Core.Ensure(); return LobbyState.IsHost; } }
        public static ulong LocalSteamId { get { Core.Ensure(); return LobbyState.LocalSteamId; } }
        public static Steamworks.Data.Lobby? Current { get { Core.Ensure(); return LobbyState.Current; } }
        public static IReadOnlyList<LobbyMember> Members { get { Core.Ensure(); return LobbyState.Members; } }

        public static event Action Changed
        {
            add { Core.Ensure(); _changed += value; }
            remove { _changed -= value; }
        }

        internal static void RaiseChanged() => Raise(_changed, "Lobby.Changed");

        /// <summary>
        /// Every handler in the invocation list runs inside CoreLog.Slow, and an exception is
        /// logged with the event's name instead of stopping the loop.
        /// </summary>
        private static void Raise(Action handler, string what)
        {
            if (handler == null) return;
            foreach (var h in handler.GetInvocationList()) {
                try { using (CoreLog.Slow("handler " + CoreLog.NameOf(h))) ((Action)h)(); }
                catch (Exception e) { CoreLog.Error(what + " handler failed: " + e); }
            }
        }

        /// <summary>Rules the host sets and every player shares.</summary>
        public static class Rules
        {
            public static IReadOnlyList<ILobbyRule> All => LobbyRuleRegistry.All;

            /// <summary>The rules can no longer change.</summary>
            public static bool Fixed => LobbyState.RulesFrozen;

            public static event Action<ILobbyRule> Registered;

            internal static void RaiseRegistered(ILobbyRule rule)
            {
                // Copied to a local, so unsubscribing during the loop cannot make the list null
                // partway through.
                var list = Registered;
                if (list == null) return;
                foreach (var h in list.GetInvocationList()) {
                    try { using (CoreLog.Slow("handler " + CoreLog.NameOf(h))) ((Action<ILobbyRule>)h)(rule); }
                    catch (Exception e) { CoreLog.Error("Lobby.Rules.Registered handler failed: " + e); }
                }
            }

            /// <summary>
            /// NoInlining keeps GetCallingAssembly pointing at the mod that called Toggle.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static LobbyRule<bool> Toggle(string key, string title, bool defaultValue, string description = null, Func<bool> visible = null, bool affectsSimulation = true)
                => ToggleFor(LobbyMods.Identify(Assembly.GetCallingAssembly()), key, title, defaultValue, description, visible, affectsSimulation);

            /// <summary>
            /// The parser takes "1" or "0", or "true" or "false" in any case; for example "TRUE"
            /// gives (true, true), while "yes" gives (false, false), meaning unparsed. The writer
            /// only ever produces "1" or "0".
            /// </summary>
            internal static LobbyRule<bool> ToggleFor(LobbyMod mod, string key, string title, bool defaultValue, string description = null, Func<bool> visible = null, bool affectsSimulation = true)
                => LobbyRuleRegistry.Register<bool>(key, () => new LobbyRule<bool>(mod, key, title, defaultValue, description, visible, affectsSimulation,
                    v => v ? "1" : "0",
                    raw => raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase) ? (true, true)
                         : raw == "0" || raw.Equals("false", StringComparison.OrdinalIgnoreCase) ? (true, false)
                         : (false, false)));

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static LobbyRule<int> Number(string key, string title, int defaultValue, int min, int max, int step, string description = null, Func<bool> visible = null, bool affectsSimulation = true)
            {
                var mod = LobbyMods.Identify(Assembly.GetCallingAssembly());
                // Reversed bounds are swapped: min 10 and max 1 become lo 1 and hi 10, a default
                // of 20 is clamped to 10, a raw "25" reads as 10, and "abc" reads as (false, 0).
                if (max < min) { var t = max; max = min; min = t; }
                int lo = min, hi = max;
                var rule = LobbyRuleRegistry.Register<int>(key, () => new LobbyRule<int>(mod, key, title, Math.Clamp(defaultValue, lo, hi), description, visible, affectsSimulation,
                    v => v.ToString(CultureInfo.InvariantCulture),
                    raw => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? (true, Math.Clamp(n, lo, hi)) : (false, 0)));
                rule.Min = lo;
                rule.Max = hi;
                // Step is at least 1, so 0 or a negative step becomes 1.
                rule.Step = Math.Max(1, step);
                return rule;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static LobbyRule<string> Text(string key, string title, string defaultValue = "", string description = null, Func<bool> visible = null, bool affectsSimulation = true)
            {
                var mod = LobbyMods.Identify(Assembly.GetCallingAssembly());
                // A null default is stored as "", parsing never fails, and a null raw value reads
                // as "".
                return LobbyRuleRegistry.Register<string>(key, () => new LobbyRule<string>(mod, key, title, defaultValue ?? "", description, visible, affectsSimulation,
                    v => v ?? "",
                    raw => (true, raw ?? "")));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static LobbyRule<int> Choice(string key, string title, int defaultIndex, IReadOnlyList<string> choices, string description = null, Func<bool> visible = null, bool affectsSimulation = true)
            {
                // An empty or null choice list throws before anything is registered.
                if (choices == null || choices.Count == 0) throw new ArgumentException("at least one choice is needed", nameof(choices));
                var mod = LobbyMods.Identify(Assembly.GetCallingAssembly());
                // With three choices hi is 2, so a default of 5 becomes 2 and a raw "-1" reads as
                // 0.
                int hi = choices.Count - 1;
                var rule = LobbyRuleRegistry.Register<int>(key, () => new LobbyRule<int>(mod, key, title, Math.Clamp(defaultIndex, 0, hi), description, visible, affectsSimulation,
                    v => v.ToString(CultureInfo.InvariantCulture),
                    raw => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? (true, Math.Clamp(n, 0, hi)) : (false, 0)));
                rule.Min = 0;
                rule.Max = hi;
                rule.Step = 1;
                // A copy is stored, so later changes to the caller's list do not reach the rule.
                rule.Choices = new List<string>(choices);
                return rule;
            }
        }

        /// <summary>Whether the players' mods agree.</summary>
        public static class Compatibility
        {
            public static IReadOnlyList<string> Warnings { get { Core.Ensure(); return LobbyRuleRegistry.Warnings(); } }
            /// <summary>
            /// Goes through Warnings, so each read calls Core.Ensure and asks the registry again.
            /// </summary>
            public static bool IsCompatible => Warnings.Count == 0;
        }

        /// <summary>Groups the lobby's rules are shown in.</summary>
        public static class Groups
        {
            public static IReadOnlyList<LobbyGroup> All { get { Core.Ensure(); return LobbyGroupRegistry.All; } }

            public static LobbyGroup ForCivilization(int civilization)
            {
                Core.Ensure();
                return LobbyGroupRegistry.ForCivilization(civilization);
            }

            public static LobbyGroup Get(string key, string title, int order = 500)
            {
                Core.Ensure();
                if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("key is required", nameof(key));
                // The "mod." prefix keeps mod group keys apart from others; a null title falls
                // back to the key.
                return LobbyGroupRegistry.Get("mod." + key, title ?? key, order, null);
            }

            public static event Action Changed;

            internal static void RaiseChanged()
            {
                var list = Changed;
                if (list == null) return;
                foreach (var h in list.GetInvocationList()) {
                    // Unlike Lobby.Changed, these handlers are not timed with CoreLog.Slow.
                    try { ((Action)h)(); }
                    catch (Exception e) { CoreLog.Error("Lobby.Groups.Changed handler failed: " + e); }
                }
            }
        }

        /// <summary>Values each player publishes for the others in the lobby.</summary>
        public static class PlayerValues
        {
            public static bool Set(string key, string value)
            {
                Core.Ensure();
                // Returns LobbyState's result, so false reports that the value was not published.
                return LobbyState.SetOwnValue(key, value);
            }

            public static string Get(ulong steamId, string key)
            {
                Core.Ensure();
                return LobbyState.GetMemberValue(steamId, key);
            }

            public static event Action<ulong> Changed;

            internal static void RaiseChanged(ulong steamId)
            {
                var list = Changed;
                if (list == null) return;
                foreach (var h in list.GetInvocationList()) {
                    try { ((Action<ulong>)h)(steamId); }
                    catch (Exception e) { CoreLog.Error("Lobby.PlayerValues.Changed handler failed: " + e); }
                }
            }
        }
    }
}
