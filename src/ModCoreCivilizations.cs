using BepInEx.Configuration;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelsaNex.ModCore;

public static partial class ModCore
{
    public static class Civilizations
    {
        /// <summary>Adds build orders for a civilization; returns what the build orders report.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int AddBuildOrders(int civilization, string text)
        {
            // The caller is identified before anything else. NoInlining keeps GetCallingAssembly
            // on the calling mod rather than on this library.
            var mod = LobbyMods.IdentifySimulation(Assembly.GetCallingAssembly());
            Core.Ensure();
            return BuildOrders.Add(civilization, text, mod);
        }

        /// <summary>Removes the build orders the calling mod added for a civilization.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveBuildOrders(int civilization)
        {
            var mod = LobbyMods.IdentifySimulation(Assembly.GetCallingAssembly());
            Core.Ensure();
            BuildOrders.Remove(civilization, mod);
        }

        /// <summary>The skins of a built-in civilization (0..4), created on first use.</summary>
        public static CivilizationSkins Reskin(int builtInCivilization)
        {
            Core.Ensure();
            // The built-in civilizations are 0..4. Mod civilizations carry their own skins.
            if (builtInCivilization < 0 || builtInCivilization > (int)Civilization.Mongols)
                throw new ArgumentOutOfRangeException(nameof(builtInCivilization), "0..4 (for a mod civilization use its own Skins)");
            // This is a reference to the array slot, so the skins created on first use are stored
            // in it. Later calls return the same instance.
            ref var skins = ref CivilizationRegistry.BuiltInSkins[builtInCivilization];
            return skins ?? (skins = new CivilizationSkins());
        }

        /// <summary>
        /// Replaces a built-in civilization's tech tree while a lobby rule is on
        /// (only when every player has the mod).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LobbyRule<bool> ReplaceTree(int builtInCivilization, Func<TechTree> tree, string ruleKey, string title, string description = null)
        {
            Core.Ensure();
            var mod = LobbyMods.IdentifySimulation(Assembly.GetCallingAssembly());
            if (builtInCivilization < 0 || builtInCivilization > (int)Civilization.Mongols)
                throw new ArgumentOutOfRangeException(nameof(builtInCivilization), "0..4 (a mod civilization gives its tree to Add)");
            if (tree == null) throw new ArgumentNullException(nameof(tree));
            var text = description ?? "Uses this mod's tech tree for " + ((Civilization)builtInCivilization).ToString() + ". Only when every player has the mod; otherwise the original tree.";
            // The rule is on by default and affects the simulation. It is listed in that
            // civilization's lobby group.
            var rule = Lobby.Rules.ToggleFor(mod, ruleKey, title, true, text, null, true)
                .InGroup(LobbyGroupRegistry.ForCivilization(builtInCivilization));
            // A second ReplaceTree for the same civilization replaces the earlier provider and
            // rule.
            BuiltInChanges.Trees[builtInCivilization] = new BuiltInChanges.TreeReplacement { Provider = tree, Rule = rule };
            return rule;
        }

        /// <summary>Renders building icons for a civilization once the game's data is loaded.</summary>
        public static void RenderIcons(int civilization, Tools.IconView view = null,
            Action<BuildingTypeName, UnityEngine.Sprite[]> rendered = null, params BuildingTypeName[] buildings)
        {
            Core.Ensure();
            // Runs at once if the data is already loaded; otherwise it waits for the load.
            WhenGameDataLoaded(() => CivilizationIcons.Render(civilization, view, buildings, rendered));
        }

        /// <summary>The civilizations mods added (0..4 are the built-ins, never listed here).</summary>
        public static IReadOnlyList<ModCivilization> All { get { Core.Ensure(); return CivilizationRegistry.All; } }

        /// <summary>The number this civilization sends in the lobby.</summary>
        public static int ToLobbyNumber(int civilization) { Core.Ensure(); return CivilizationTable.Number(civilization); }

        /// <summary>A lobby number as this machine reads it.</summary>
        public static int FromLobbyNumber(int civilization) { Core.Ensure(); return CivilizationTable.Lookup(civilization); }

        /// <summary>A civilization added.</summary>
        public static event Action<ModCivilization> Added;
        /// <summary>A civilization taken out again.</summary>
        public static event Action<ModCivilization> Removed;

        /// <summary>The game's data is loaded.</summary>
        public static event Action GameDataLoaded;

        /// <summary>Has it happened yet.</summary>
        public static bool IsGameDataLoaded => GameData.Loaded;

        /// <summary>
        /// Run once (now, if it has happened already): use this instead of
        /// <see cref="GameDataLoaded"/> +=.
        /// </summary>
        public static void WhenGameDataLoaded(Action action)
        {
            Core.Ensure();
            if (action == null) return;
            // If the data is already loaded, the action runs synchronously here and its exceptions
            // are logged, not thrown. Otherwise it is subscribed and runs from
            // RaiseGameDataLoaded.
            if (GameData.Loaded) {
                try { action(); } catch (Exception e) { CoreLog.Error("GameDataLoaded handler failed: " + e); }
            } else GameDataLoaded += action;
        }

        internal static void RaiseGameDataLoaded()
        {
            // Order matters: language listening starts first, then the mod handlers run. Balance
            // and cache pruning come after the handlers, so what the handlers registered while
            // loading is included.
            TextLanguage.Listen();
            var list = GameDataLoaded;
            // Each handler is called on its own, so one that throws does not stop the rest. Slow
            // handlers are reported by name.
            if (list != null) foreach (var h in list.GetInvocationList()) {
                try { using (CoreLog.Slow("handler " + CoreLog.NameOf(h))) ((Action)h)(); }
                catch (Exception e) { CoreLog.Error("GameDataLoaded handler failed: " + e); }
            }
            GameBalance.Recompute("game data loaded");
            MelsaNex.ModCore.Tools.DiskCache.Prune();
        }


        internal static void RaiseAdded(ModCivilization civ) => Raise(Added, civ, "Civilizations.Added");
        internal static void RaiseRemoved(ModCivilization civ) => Raise(Removed, civ, "Civilizations.Removed");
        private static void Raise(Action<ModCivilization> handler, ModCivilization civ, string what)
        {
            if (handler == null) return;
            // Same isolation as above: a throwing handler is logged, and the others still get the
            // civilization.
            foreach (var h in handler.GetInvocationList()) {
                try { using (CoreLog.Slow("handler " + CoreLog.NameOf(h))) ((Action<ModCivilization>)h)(civ); }
                catch (Exception e) { CoreLog.Error(what + " handler failed: " + e); }
            }
        }

        /// <summary>
        /// Adds a civilization. <paramref name="key"/> is this mod's reference to it,
        /// <paramref name="name"/> its English name, <paramref name="techTree"/> its own tree
        /// (optional) and <paramref name="skinsLike"/> the built-in civilization to borrow looks from.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ModCivilization Add(string key, string name, Func<TechTree> techTree = null, int skinsLike = 0)
        {
            // Identified before Core.Ensure, with NoInlining, so the calling mod is the one
            // recorded.
            var mod = LobbyMods.IdentifySimulation(Assembly.GetCallingAssembly());
            Core.Ensure();
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("key is required", nameof(key));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("name is required", nameof(name));
            return CivilizationRegistry.Add(key, name, techTree, skinsLike, mod);
        }

        /// <param name="name">the new display name; <c>null</c> puts the mod civilization's own name back.</param>
        public static void Rename(int civilization, string name, IReadOnlyDictionary<string, string> byLanguage = null)
        {
            Core.Ensure();
            if (name != null) CivilizationText.Set(civilization, new CivilizationName(name, byLanguage));
            else {
                // For a mod civilization, null restores its registered name. For any other number,
                // Find gives null and the override is cleared.
                var c = CivilizationRegistry.Find(civilization);
                CivilizationText.Set(civilization, c != null ? new CivilizationName(c.Name, null) : null);
            }
        }

        /// <summary>Set one of a civilization's texts by key. Pass <c>null</c> as the text to put the default back.</summary>
        public static void SetText(int civilization, string key, string text, IReadOnlyDictionary<string, string> byLanguage = null)
        {
            Core.Ensure();
            CivilizationText.SetText(civilization, key, text != null ? new CivilizationName(text, byLanguage) : null);
        }

        /// <summary>Several of a civilization's texts in one go; without a "civilization.name" entry a mod civilization keeps its own name.</summary>
        public static void SetTexts(int civilization, TextSet texts)
        {
            Core.Ensure();
            CivilizationText.SetTexts(civilization, texts);
            // A null set, or one without a name entry, must not leave a mod civilization nameless,
            // so its registered name is set again.
            if (texts == null || !texts.Has(CivilizationText.NameKey)) {
                var c = CivilizationRegistry.Find(civilization);
                if (c != null) CivilizationText.Set(civilization, new CivilizationName(c.Name, null));
            }
        }

        public static void RenameUnit(int civilization, DiceKingdoms.Game.Unit.Type unit, string name, IReadOnlyDictionary<string, string> byLanguage = null)
            => SetText(civilization, "unit." + unit + ".name", name, byLanguage);

        public static void SetUnitLore(int civilization, DiceKingdoms.Game.Unit.Type unit, string lore, IReadOnlyDictionary<string, string> byLanguage = null)
            => SetText(civilization, "unit." + unit + ".lore", lore, byLanguage);

        /// <summary>A building's name by the code's name (<c>buildingType.ToString()</c>).</summary>
        public static void RenameBuilding(int civilization, string buildingType, string name, IReadOnlyDictionary<string, string> byLanguage = null)
            => SetText(civilization, "building." + buildingType + ".name", name, byLanguage);

        /// <summary>A copy of a built-in civilization's tech tree.</summary>
        public static TechTree CloneTree(int fromCivilization)
        {
            Core.Ensure();
            if (fromCivilization < 0 || fromCivilization > (int)Civilization.Mongols)
                throw new ArgumentOutOfRangeException(nameof(fromCivilization), "only the built-in civilizations 0..4 have a tree to copy");
            // The first loaded Technologies asset is used. It throws before the game has loaded
            // it.
            var technologies = UnityEngine.Resources.FindObjectsOfTypeAll<Technologies>();
            if (technologies.Length == 0) throw new InvalidOperationException("The game's technologies are not loaded yet.");
            var source = technologies[0].TechTree((Civilization)fromCivilization);
            // The tree is instantiated so edits never touch the game's own tree.
            var clone = UnityEngine.Object.Instantiate(source);
            clone.name = source.name + " (mod copy)";
            // HideAndDontSave keeps the copy out of the hierarchy and out of saving, and stops it
            // from being unloaded as unused.
            clone.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            return clone;
        }

        /// <summary>Rebuilds the building models on one player's island.</summary>
        public static int RefreshLooks(MatchPlayer player)
        {
            Core.Ensure();
            // A missing player or island gives a null grid to LiveLooks. Any failure is logged as
            // a warning and counts as 0 rebuilt.
            try { return LiveLooks.Refresh(player?.Island?.grid); }
            catch (Exception e) { CoreLog.Warn("live looks: " + e.Message); return 0; }
        }

        /// <summary>Every player's buildings.</summary>
        public static int RefreshLooks()
        {
            int n = 0;
            foreach (var p in Players.All) n += RefreshLooks(p);
            CoreLog.Info("live looks: " + n + " building model(s) rebuilt");
            return n;
        }

        /// <summary>An on/off switch for a skin set's models, saved in the config (default on).</summary>
        public static ConfigEntry<bool> AddLooksSwitch(ConfigFile config, CivilizationSkins skins,
            string section = "Looks", string key = "Enabled",
            string description = null)
        {
            var switchEntry = config.Bind(section, key, true, description ?? "Show this mod's models. Visual and on this PC only; switching works at once, also during a match (standing buildings are rebuilt).");
            skins.Enabled = switchEntry.Value;                  // a player's saved choice is applied before the build is used.
            // A change applies at once and rebuilds the standing buildings of every player, not
            // only the local one.
            switchEntry.SettingChanged += (_, __) => { skins.Enabled = switchEntry.Value; RefreshLooks(); };
            return switchEntry;
        }
    }
}
