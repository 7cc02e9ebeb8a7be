/*
 * Binds hotkeys stored under a mod config's "Hotkeys" section, and creates one on/off switch per
 * mod. Hotkeys are kept in one list, and binding waits until the game's data is loaded: Add either
 * binds at once or queues BindAll, which binds all of them the first time it runs. Switch keeps
 * one ModSwitch per plugin id, backed by the config entry "General/Enabled".
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelsaNex.ModCore;

public static partial class ModCore
{
    /// <summary>Hotkeys saved in a mod's config, bound once the game's data is loaded.</summary>
    public static class Hotkeys
    {
        private static readonly List<Hotkey> Items = new List<Hotkey>();
        /// <summary>
        /// Set once by BindAll; after that, Add binds each new hotkey directly.
        /// </summary>
        private static bool _ready;

        public static IReadOnlyList<Hotkey> All => Items;

        public static event Action<Hotkey> Added;
        public static event Action<Hotkey> Changed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Hotkey Add(ConfigFile config, string id, string title, string defaultKeys, Action pressed, Func<bool> when = null)
        {
            var mod = LobbyMods.Identify(Assembly.GetCallingAssembly());
            Core.Ensure();
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("id is required", nameof(id));
            // The default keys are normalized before they serve both as the config default and as
            // the hotkey's default, so both match; a value already saved in the config is used
            // instead of the default.
            var entry = config.Bind("Hotkeys", id, HotkeyKeys.Normalize(defaultKeys), title + " (keys like F9, Ctrl+E, Shift+Alt+H; empty = none)");
            var hotkey = new Hotkey(mod, entry, id, title ?? id, HotkeyKeys.Normalize(defaultKeys), when);
            if (pressed != null) hotkey.Pressed += pressed;
            Items.Add(hotkey);
            if (_ready) hotkey.Bind();
            else Civilizations.WhenGameDataLoaded(BindAll);
            Added?.Invoke(hotkey);
            return hotkey;
        }

        private static void BindAll()
        {
            if (_ready) return;
            _ready = true;
            foreach (var hotkey in Items) hotkey.Bind();
        }

        internal static void RaiseChanged(Hotkey h) => Changed?.Invoke(h);
    }

    /// <summary>A mod's own on/off switch.</summary>
    public static class Mods
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModSwitch Switch(ConfigFile config, bool affectsSimulation = false, bool restartNeeded = false, string description = null)
        {
            Core.Ensure();
            if (config == null) throw new ArgumentNullException(nameof(config));
            var id = LobbyMods.Identify(Assembly.GetCallingAssembly()).Id;
            // One switch per plugin id: a second call returns the first switch and ignores its own
            // flags and description.
            if (ModSwitches.ById.TryGetValue(id, out var existing)) return existing;
            // restartNeeded wins over affectsSimulation; with neither flag, nothing is appended.
            var text = (description ?? "Turn this mod on or off.")
                       + (restartNeeded ? " Takes effect after a restart." : affectsSimulation ? " Changes during a match apply when it ends." : "");
            var entry = config.Bind("General", "Enabled", true, text);
            var modSwitch = new ModSwitch(id, entry, affectsSimulation, restartNeeded);
            ModSwitches.ById[id] = modSwitch;
            return modSwitch;
        }

        public static bool IsOn(string pluginGuid) => ModSwitches.IsOn(pluginGuid);
    }
}
