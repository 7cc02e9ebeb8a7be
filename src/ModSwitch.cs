using System;
using BepInEx.Configuration;

namespace MelsaNex.ModCore;

// A mod's on/off switch, backed by an entry in the mod's config file. A switch that affects
// gameplay does not change while a match is running; the change waits for the match to end.
public sealed class ModSwitch
{
    internal readonly string ModId;

    // Whether the switch changes gameplay, and so must not change during a match.
    private readonly bool _affectsSimulation;

    // Whether a change only takes effect after a restart, and so never while the game runs.
    private readonly bool _restartNeeded;

    private bool _applied;

    public ConfigEntry<bool> Entry { get; }
    public bool IsOn => _applied;

    public event Action<bool> Changed;

    internal ModSwitch(string modId, ConfigEntry<bool> entry, bool affectsSimulation, bool restartNeeded)
    {
        ModId = modId;
        Entry = entry;
        _affectsSimulation = affectsSimulation;
        _restartNeeded = restartNeeded;
        // Starts at the entry's value even mid-match, since nothing has been applied yet.
        _applied = Entry.Value;

        // Follows every change of the entry, unless a change only takes effect after a restart.
        if (!restartNeeded)
            entry.SettingChanged += (_, _) => Apply("setting changed");
    }

    // Runs now with the current value and again whenever it changes; a handler that throws is
    // logged rather than left to take the switch with it.
    public ModSwitch WhenOn(Action on, Action off = null)
    {
        void Fire(bool v)
        {
            try { (v ? on : off)?.Invoke(); }
            catch (Exception e) { CoreLog.Error("mod switch '" + ModId + "' handler failed: " + e); }
        }
        // Fired once with the current state before subscribing, so the handler does not run twice
        // for the same value.
        Fire(_applied);
        Changed += Fire;
        return this;
    }

    // A gameplay switch never takes effect mid-match, whatever the source of the change; it is
    // applied again when the match ends. A switch that needs a restart keeps the value it started with.
    internal void Apply(string why)
    {
        bool wanted = Entry.Value;
        if (wanted == _applied || _restartNeeded) return;
        // _applied is not updated while deferred, so the next Apply, such as at match end, still
        // sees the difference.
        if (_affectsSimulation && (LobbyState.MatchRunning || LobbyState.RulesFrozen))
        {
            CoreLog.Info("mod '" + ModId + "' will be turned " + (wanted ? "on" : "off")
                + " when the match ends (gameplay must not change during a match)");
            return;
        }

        // Set before the calls below, so anything reading IsOn from them sees the new value.
        _applied = wanted;
        CoreLog.Info("mod '" + ModId + "' turned " + (wanted ? "on" : "off") + " (" + why + ")");

        // Other players see which mods are on from what is announced, so a change here is
        // announced again.
        LobbyState.PublishMods();
        UnitStatsRegistry.Changed();
        GameBalance.Recompute("mod switch");

        var handlers = Changed;
        if (handlers == null) return;
        // Each handler runs in its own try, so one that throws does not stop the rest.
        foreach (Action<bool> h in handlers.GetInvocationList())
        {
            try
            {
                using (CoreLog.Slow("handler " + CoreLog.NameOf(h)))
                    h(wanted);
            }
            catch (Exception e) { CoreLog.Error("mod switch '" + ModId + "' handler failed: " + e); }
        }
    }
}
