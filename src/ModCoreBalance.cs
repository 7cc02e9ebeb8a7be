/*
 * Registers mods that change building, technology and unit values, and reads those values back.
 * Either Register finds or creates a lobby toggle for the calling mod, adds a mod object to a
 * shared list, and wires the toggle's Changed event: for balance mods it recomputes all values,
 * for unit mods it signals the unit-stats registry. The building and technology readers scan the
 * game's type lists for a matching name and read either current values or, through
 * GameBalance.Original, the default values. The unit readers find the loaded UnitStats asset and
 * read one unit's entry while a bypass flag or a civilization context is set, then restore it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelsaNex.ModCore;

public static partial class ModCore
{
    /// <summary>Building and technology values a mod changes, used only when every player has the mod.</summary>
    public static class Balance
    {
        /// <summary>
        /// NoInlining keeps this method in its own frame, so Assembly.GetCallingAssembly returns
        /// the mod's assembly and not the assembly of whatever code an inlined copy would land in.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BalanceMod Register(string key, string title, int priority = 0, string description = null)
        {
            Core.Ensure();
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("key is required", nameof(key));
            // Registering a key again returns the first mod; the later call's title, priority and
            // description are ignored.
            foreach (var existing in GameBalance.Mods) if (existing.Key == key) return existing;
            // The toggle defaults to on and is registered as affecting the simulation.
            var rule = Lobby.Rules.ToggleFor(LobbyMods.IdentifySimulation(Assembly.GetCallingAssembly()), key, title, true,
                description ?? "This mod's building and technology values. Used only when every player has the mod; otherwise the game's values.", null, true);
            var mod = new BalanceMod(key, priority, rule);
            // Any later change of the toggle recomputes every balance value, with the key named in
            // the reason.
            rule.Changed += _ => GameBalance.Recompute("lobby rule " + key);
            GameBalance.Mods.Add(mod);
            // Recompute also runs at registration, so the list that now includes this mod is
            // applied without waiting for a rule change.
            GameBalance.Recompute("registered " + key);
            return mod;
        }

        public static IReadOnlyList<BalanceMod> Mods => GameBalance.Mods;

        /// <summary>
        /// Linear scan that stops at the first type with this name; null when the type list is
        /// unavailable or nothing matches.
        /// </summary>
        public static BuildingValues Building(DiceKingdoms.Game.BuildingTypeName building)
        {
            foreach (var type in GameBalance.BuildingTypes() ?? Array.Empty<DiceKingdoms.Game.BuildingType>())
                if (type is not null && type.name == building) return GameBalance.ReadBuilding(type.Pointer);
            return null;
        }

        /// <summary>
        /// Same scan as Building, but it reads through GameBalance.Original with ReadBuilding as
        /// the reader, giving the default values.
        /// </summary>
        public static BuildingValues DefaultBuilding(DiceKingdoms.Game.BuildingTypeName building)
        {
            foreach (var type in GameBalance.BuildingTypes() ?? Array.Empty<DiceKingdoms.Game.BuildingType>())
                if (type is not null && type.name == building) return GameBalance.Original<BuildingValues>(type.Pointer, GameBalance.ReadBuilding);
            return null;
        }

        public static ResourceValues TechnologyCost(DiceKingdoms.Game.TechnologyName technology)
        {
            // Reads the cost at the TechCost location of the matching technology.
            foreach (var tech in GameBalance.Technologies() ?? Array.Empty<DiceKingdoms.Game.Technology>())
                if (tech is not null && tech.name == technology) return GameBalance.ReadRes(tech.Pointer, GameBalance.TechCost);
            return null;
        }

        public static ResourceValues DefaultTechnologyCost(DiceKingdoms.Game.TechnologyName technology)
        {
            // A lambda is needed because Original takes a one-argument reader and ReadRes also
            // needs the TechCost location.
            foreach (var tech in GameBalance.Technologies() ?? Array.Empty<DiceKingdoms.Game.Technology>())
                if (tech is not null && tech.name == technology) return GameBalance.Original<ResourceValues>(tech.Pointer, p => GameBalance.ReadRes(p, GameBalance.TechCost));
            return null;
        }
    }

    /// <summary>Unit stats a mod changes, used only when every player has the mod.</summary>
    public static class Units
    {
        /// <summary>
        /// NoInlining keeps GetCallingAssembly below pointing at the mod that called Register.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UnitStatsMod Register(string key, string title, int priority = 0, string description = null)
        {
            Core.Ensure();
            var lobbyMod = LobbyMods.IdentifySimulation(Assembly.GetCallingAssembly());
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("key is required", nameof(key));
            // A repeated key returns the existing mod without touching the rule or calling
            // Install.
            foreach (var existing in UnitStatsRegistry.Mods) if (existing.Key == key) return existing;
            var rule = Lobby.Rules.ToggleFor(lobbyMod, key, title, true,
                description ?? "This mod's unit stats. Used only when every player has the mod; otherwise the game's values.", null, true);
            var mod = new UnitStatsMod(key, priority, rule);
            // A toggle change only signals the registry; it does not recompute balance values.
            rule.Changed += _ => UnitStatsRegistry.Changed();
            UnitStatsRegistry.Mods.Add(mod);
            UnitStatsRegistry.Install();
            return mod;
        }

        /// <summary>A mod civilization's own stats for a unit; <c>null</c> removes them.</summary>
        public static void SetCivilizationDefaults(ModCivilization civilization, DiceKingdoms.Game.Unit.Type unit, UnitStatChange values)
        {
            Core.Ensure();
            if (civilization == null) throw new ArgumentNullException(nameof(civilization));
            // Entries are keyed by the pair (civilization id, unit as int), so each civilization
            // holds at most one set per unit; null removes that pair.
            if (values == null) UnitStatsRegistry.CivDefaults.Remove((civilization.Id, (int)unit));
            else UnitStatsRegistry.CivDefaults[(civilization.Id, (int)unit)] = values;
            // Changed and Install run for removals as well as for additions.
            UnitStatsRegistry.Changed();
            UnitStatsRegistry.Install();
        }

        public static IReadOnlyList<UnitStatsMod> Mods => UnitStatsRegistry.Mods;

        public static UnitStatChange CivilizationDefaults(int civilization, DiceKingdoms.Game.Unit.Type unit)
            => UnitStatsRegistry.CivDefaults.TryGetValue((civilization, (int)unit), out var values) ? values : null;

        /// <summary>The game's own stats for a unit.</summary>
        public static UnitStatValues Default(DiceKingdoms.Game.Unit.Type unit)
        {
            var stats = Asset();
            if (stats == null) return null;
            // Bypass is on only for this read and is reset in finally, even if the indexer or Read
            // throws.
            UnitStatsRegistry.Bypass = true;
            try { return UnitStatsRegistry.Read(stats[unit]); }
            finally { UnitStatsRegistry.Bypass = false; }
        }

        /// <summary>A unit's stats as a civilization gets them.</summary>
        public static UnitStatValues Effective(int civilization, DiceKingdoms.Game.Unit.Type unit)
        {
            var stats = Asset();
            if (stats == null) return null;
            // The previous context is saved and written back in finally, so a read made inside
            // another context leaves it as it was.
            int previous = UnitStatsRegistry.ContextCiv;
            UnitStatsRegistry.SetContext(civilization);
            try { return UnitStatsRegistry.Read(stats[unit]); }
            finally { UnitStatsRegistry.ContextCiv = previous; }
        }

        private static DiceKingdoms.Game.UnitStats Asset()
        {
            // Takes the first UnitStats object Unity knows of; null when none is loaded yet, and
            // both readers then return null.
            var all = UnityEngine.Resources.FindObjectsOfTypeAll<DiceKingdoms.Game.UnitStats>();
            return all.Length > 0 ? all[0] : null;
        }
    }
}
