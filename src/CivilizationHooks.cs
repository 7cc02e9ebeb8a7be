/*
 * Lets the game's Civilization enum carry ids above Mongols, the last built-in one, by patching
 * game methods through Harmony. Install applies every patch once. The tech tree, statistics and AI
 * hooks resolve a mod id to its own tree or to the built-in civilization it looks like. The skins
 * hooks build or look up skins for that look-alike and then store the true id again; during a
 * visual lookup RealId holds the true id. Each hook logs its own exceptions and, when it can,
 * falls back to the game's original method.
 */
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MLAPI.Serialization.Pooled;
using UnityEngine;
using Utility.Steamworks;

namespace MelsaNex.ModCore
{
    /// Installs the hooks that let the game handle civilizations registered by mods.
    internal static class CivilizationHooks
    {
        /// <summary>
        /// This is set before any patching, so a second call, or a retry after a failed install,
        /// never patches a method twice.
        /// </summary>
        private static bool _installed;

        public static void Install()
        {
            if (_installed) return;
            _installed = true;

            try
            {
                var harmony = new Harmony("MelsaNex.ModCore.civilizations");
                // PatchAll with a type applies only the HarmonyPatch attributes of that class, so
                // each hook class can be listed on its own.
                harmony.PatchAll(typeof(TechTreeLookupHook));
                harmony.PatchAll(typeof(PlayerSkinsCivilizationHook));
                harmony.PatchAll(typeof(PlayerSkinsCloneHook));
                harmony.PatchAll(typeof(NextCivilizationHook));
                harmony.PatchAll(typeof(AiBuildOrderHook));
                harmony.PatchAll(typeof(BuildOrdersHook));
                harmony.PatchAll(typeof(StatisticsTechTreeHook));
                harmony.PatchAll(typeof(StatisticsLearnableHook));
                // These classes find their targets by reflection at runtime rather than by
                // attributes, so they take the Harmony instance and patch it themselves.
                PlayerSkinsLookHooks.Install(harmony);
                CivilizationText.Install(harmony);
                IslandColours.Install(harmony);
                GameData.Install(harmony);
            }
            catch (System.Exception exception)
                { CoreLog.Error("civilization hooks failed: " + exception); }
        }
    }

    /// The tech tree of a civilization: a replacement for a built-in one when
    /// it is in effect, a mod civilization's own tree, or else the tree of the
    /// civilization it looks like.
    [HarmonyPatch(typeof(Technologies), nameof(Technologies.TechTree))]
    internal static class TechTreeLookupHook
    {
        /// <summary>
        /// Returning false skips the game's lookup and hands back __result; returning true lets the
        /// game compute the tree itself.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Technologies __instance, Civilization civilization, ref TechTree __result)
        {
            try
            {
                int id = (int)civilization;

                // Ids 0 to Mongols are the game's own. Unless a replacement is in effect, the
                // game's tree is used.
                if (id >= 0 && id <= (int)Civilization.Mongols)
                {
                    // A replacement file's tree, served the moment it is there.
                    if (BuiltInChanges.TryGetTree(id, out TechTree builtIn))
                    {
                        __result = builtIn;
                        return false;
                    }

                    return true;
                }

                if (CivilizationRegistry.TryGetTree(id, out TechTree tree))
                {
                    __result = tree;
                    return false;
                }

                // For a mod civilization with no tree of its own, the call goes through the
                // patched TechTree again with the look-alike id. For example, id 12 that looks
                // like 3 gets the tree that the lookup returns for 3.
                if (CivilizationRegistry.TryGetSkinsLike(id, out int similar))
                {
                    __result = __instance.TechTree((Civilization)similar);
                    return false;
                }
            }
            catch (System.Exception exception)
                { CoreLog.Once("civ:tree", "tech tree hook: " + exception); }
            // Reached for an id that nothing registers, or after an exception; the game's own
            // lookup then runs.
            return true;
        }
    }

    /// Castle click (server only, before the game starts): skins to next civilization.
    ///
    /// Only mod civilizations that everybody in the lobby has take part. From
    /// the last unlocked built-in civilization the cycle moves to the first of
    /// them, from one to the next, and from the last one, or from one somebody
    /// lacks, the game's own cycle runs.
    [HarmonyPatch(typeof(Player), nameof(Player.NextCivilization))]
    internal static class NextCivilizationHook
    {
        /// <summary>
        /// This value is only read for the log line below. A missing or unreadable value counts as
        /// not ready instead of breaking the click.
        /// </summary>
        private static bool IsReady(Player p)
        {
            try { return p.startGameReady != null && p.startGameReady.Value; }
            catch { return false; }
        }

        [HarmonyPrefix]
        public static bool Prefix(Player __instance)
        {
            try
            {
                CoreLog.Info("civilization cycle: castle clicked (server " + __instance.IsServer +
                    ", ready " + IsReady(__instance) +
                    ", mod civilizations " + CivilizationRegistry.All.Count + ")");

                // Only the server changes skins here; on a client the game's own NextCivilization
                // runs.
                if (!__instance.IsServer) return true;
                // Copying the registry keeps the filtering below off the live collection. mods
                // then keeps the registration order of those civilizations that every lobby member
                // has.
                var everyone = new System.Collections.Generic.List<ModCivilization>(CivilizationRegistry.All);
                if (everyone.Count == 0) return true;
                var mods = everyone.FindAll(c => LobbyState.EveryoneHasCivilization(c));

                // The log key carries both counts, so each new count of skipped civilizations is
                // logged once more.
                if (mods.Count < everyone.Count)
                    CoreLog.Once("civ:missing:" + mods.Count + "/" + everyone.Count,
                        $"civilization cycle: {everyone.Count - mods.Count} mod civilization(s) skipped, " +
                        "a lobby member does not have them in the same version: " +
                        string.Join(", ", everyone.FindAll(c => !mods.Contains(c))
                            .ConvertAll(c => c.Name)));

                GameState game = __instance.GameState;
                if (game != null && game.GameStarted) return true;

                PlayerSkins skins = __instance.Skins;
                if (skins == null) return true;

                // index is the position of the current civilization among the usable mod ones. It
                // stays -1 on a built-in civilization or on a mod one somebody lacks.
                int previous = (int)skins.civilization;
                int index = -1;
                for (int i = 0; i < mods.Count; i++)
                    if (mods[i].Id == previous) index = i;

                // With no usable mod civilization there is nothing to add to the cycle.
                if (mods.Count == 0) return true;
                // previous is a registered mod id, but not a usable one. Handing over to the game
                // moves the player off it.
                if (index < 0 && everyone.Exists(c => c.Id == previous))
                {
                    CoreLog.Info("civilization cycle: on a mod civilization somebody lacks, " +
                        "back to the game's cycle");
                    return true;
                }

                int next = -1;
                if (index >= 0)
                {
                    // For example, with mods holding ids 12 and 15, 12 steps to 15. From 15, next
                    // stays -1 and the game's cycle takes over.
                    if (index + 1 < mods.Count) next = mods[index + 1].Id;
                }
                else
                {
                    // On a built-in civilization, only the last unlocked one leads into the mods.
                    // For example, with unlocked ending in Mongols and previous equal to Mongols,
                    // next becomes the first usable mod id.
                    Il2CppStructArray<Civilization> unlocked = __instance.Inventory?.UnlockedCivilizations;
                    if (unlocked != null && unlocked.Length > 0 && (int)unlocked[unlocked.Length - 1] == previous)
                        next = mods[0].Id;

                    CoreLog.Info($"civilization cycle: on {previous}, last unlocked = " +
                        (unlocked != null && unlocked.Length > 0 ? (int)unlocked[unlocked.Length - 1] : -1) +
                        (next >= 0 ? $", next = mod civilization {next}" : ", the game's own next"));
                }

                if (next < 0) return true;

                // Skins can only be built for a built-in civilization, so a mod id without a
                // look-alike is left to the game.
                if (!CivilizationRegistry.TryGetSkinsLike(next, out int skinsLike)) return true;

                // The skins are built for the look-alike, and then the field is overwritten with
                // the true id. Assigning skins.Value replaces the player's skins.
                var cycled = new PlayerSkins((Civilization)skinsLike, __instance.skinRegistry);
                cycled.civilization = (Civilization)next;
                __instance.skins.Value = cycled;
                CoreLog.Trace("castle click: mod civilization " + next + " (looks like " + skinsLike + ")");
                // False skips the game's NextCivilization, so its own cycle does not also step the
                // civilization.
                return false;
            }
            catch (System.Exception exception)
                { CoreLog.Once("civ:next", "castle click hook: " + exception.Message); }
            return true;
        }
    }

    /// Setting a mod civilization on skins: the game's setter runs with the
    /// civilization it looks like, then the true id is stored. Re-entrant
    /// calls pass through unchanged.
    [HarmonyPatch(typeof(PlayerSkins), nameof(PlayerSkins.Civilization), MethodType.Setter)]
    internal static class PlayerSkinsCivilizationHook
    {
        /// <summary>
        /// The game's setter, called below with the look-alike, would reach this prefix again.
        /// While _busy is set, that inner call goes straight to the game's setter.
        /// </summary>
        private static bool _busy;

        [HarmonyPrefix]
        public static bool Prefix(PlayerSkins __instance, Civilization value)
        {
            if (_busy) return true;
            try
            {
                int id = (int)value;
                // Built-in ids, and unregistered ids below, pass unchanged to the game's setter.
                if (id >= 0 && id <= (int)Civilization.Mongols) return true;

                if (!CivilizationRegistry.TryGetSkinsLike(id, out int skinsLike)) return true;

                _busy = true;
                // The order matters. The property setter runs first with the look-alike, and the
                // field then gets the true id; the reverse order would leave the look-alike
                // stored. finally clears _busy even when the setter throws.
                try { __instance.Civilization = (Civilization)skinsLike; __instance.civilization = value; }
                finally { _busy = false; }
                return false;
            }
            catch (System.Exception exception)
                { CoreLog.Once("civ:skins", "civilization setter hook: " + exception); }
            return true;
        }
    }

    /// Cloned skins keep their true civilization; they are built for the
    /// civilization they look like.
    [HarmonyPatch(typeof(PlayerSkins), nameof(PlayerSkins.Clone))]
    internal static class PlayerSkinsCloneHook
    {
        [HarmonyPrefix]
        public static bool Prefix(PlayerSkins __instance, ref PlayerSkins __result)
        {
            try
            {
                // The field, not the patched property, holds the true id.
                int id = (int)__instance.civilization;
                if (id >= 0 && id <= (int)Civilization.Mongols) return true;

                if (!CivilizationRegistry.TryGetSkinsLike(id, out int skinsLike)) return true;

                // The game's clone would start from the true id. Building for the look-alike and
                // then writing the field gives, for example, skins made for 3 that still carry 12.
                var clone = new PlayerSkins((Civilization)skinsLike, __instance.skinRegistry);
                clone.civilization = (Civilization)id;
                __result = clone;
                return false;
            }
            catch (System.Exception exception)
                { CoreLog.Once("civ:clone", "cloning skins: " + exception.Message); }
            return true;
        }
    }

    /// Skins read from the network and the visual lookups of skins, answered
    /// for the civilization a mod one looks like. Fail-open; the true id is
    /// restored even when the lookup throws.
    internal static class PlayerSkinsLookHooks
    {
        /// The visual lookups of PlayerSkins, patched by name.
        private static readonly string[] VisualGetters = new string[]
        {
            "GetBuildingVisualPrefab",
            "GetInnerCliffVisualHubPrefab",
            "GetNatureVisualHubPrefab",
            "GetShipVisualPrefab",
            "GetUnitVisualPrefab",
        };

        /// <summary>
        /// Each target is looked up and patched separately, so a method missing in the game only
        /// logs a warning and the other hooks still install.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            try
            {
                System.Type serialization = typeof(DiceKingdoms.Network.PlayerSkinsSerialization);

                // AccessTools.Method returns null when no such method exists, which is checked
                // below.
                System.Reflection.MethodInfo read = AccessTools.Method(serialization, "ReadPlayerSkins");
                if (read != null)
                    harmony.Patch(read, prefix: new HarmonyMethod(typeof(PlayerSkinsLookHooks), nameof(ReadPlayerSkinsPrefix)));
                else
                    CoreLog.Warn("PlayerSkinsSerialization.ReadPlayerSkins not found");

                // The compiler-generated lambda in OnEnable that reads skins
                // from a stream; found by its name, failing soft.
                System.Reflection.MethodInfo streamReader = null;
                // Only the first method whose name holds both fragments is patched.
                foreach (System.Reflection.MethodInfo method in
                    AccessTools.GetDeclaredMethods(serialization))
                {
                    if (method.Name.Contains("OnEnable") &&
                        method.Name.Contains("b__5_1"))
                    {
                        streamReader = method;
                        break;
                    }
                }

                if (streamReader != null)
                    harmony.Patch(streamReader, prefix: new HarmonyMethod(typeof(PlayerSkinsLookHooks), nameof(ReadStreamPrefix)));
                else
                    CoreLog.Warn("PlayerSkinsSerialization stream reader not found; " +
                        "a civilization number from the network may throw");
            }
            catch (System.Exception exception)
                { CoreLog.Error("PlayerSkins reader hooks failed: " + exception); }

            // Each getter has its own try, so one failure does not stop the remaining getters.
            foreach (string getter in VisualGetters)
            {
                try
                {
                    System.Reflection.MethodInfo method = AccessTools.Method(
                        typeof(PlayerSkins), getter);
                    if (method == null)
                    {
                        CoreLog.Warn("PlayerSkins." + getter + " not found");
                        continue;
                    }

                    // The prefix passes the true id to the finalizer through __state, and the
                    // finalizer runs even when the getter throws.
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(PlayerSkinsLookHooks), nameof(LookupPrefix)),
                        finalizer: new HarmonyMethod(typeof(PlayerSkinsLookHooks), nameof(LookupFinalizer)));
                }
                catch (System.Exception exception)
                    { CoreLog.Error("PlayerSkins." + getter + " hook failed: " + exception); }
            }

            CivilizationSkinHooks.Install(harmony);
        }

        /// The true id of the skins while one of their lookups is answered for
        /// the civilization they look like; -1 outside.
        public static int RealId = -1;

        /// PlayerSkinsSerialization.ReadPlayerSkins: the serializer's
        /// skinRegistry is what the skins are built from.
        public static bool ReadPlayerSkinsPrefix(DiceKingdoms.Network.PlayerSkinsSerialization __instance,
            MLAPI.Serialization.BitReader reader, ref PlayerSkins __result)
        {
            try
            {
                // The civilization arrives as one signed byte, so only ids from -128 to 127 can be
                // read. Build turns it into skins.
                __result = Build(__instance, reader.ReadSByte());
                return false;
            }
            catch (System.Exception exception)
                { CoreLog.Once("civ:read", "reading skins: " + exception.Message); }
            // If reading fails, the game's reader runs.
            return true;
        }

        public static bool ReadStreamPrefix(DiceKingdoms.Network.PlayerSkinsSerialization __instance,
            Il2CppSystem.IO.Stream stream, ref PlayerSkins __result)
        {
            try
            {
                // The pooled reader is disposed when the method returns.
                using var reader = PooledBitReader.Get(stream);
                __result = Build(__instance, reader.ReadSByte());
                return false;
            }
            catch (System.Exception exception)
                { CoreLog.Once("civ:readstream", "reading skins: " + exception.Message); }
            return true;
        }

        /// <summary>
        /// Ids 0 to Mongols pass through as they are. A registered mod id is built as its
        /// look-alike and keeps the true id; for example, 12 looking like 3 gives skins for 3
        /// storing 12. An id kept for the civilization table stays as read. An unknown id, negative
        /// ones included, becomes Europe and keeps nothing.
        /// </summary>
        private static PlayerSkins Build(DiceKingdoms.Network.PlayerSkinsSerialization serializer, int id)
        {
            int like = id;
            int original = -1;

            if (id < 0 || id > (int)Civilization.Mongols)
            {
                if (CivilizationRegistry.TryGetSkinsLike(id, out like)) original = id;
                // In a lobby with a civilization table the number is the table's: built as Europe
                // (like is 0 here), the skins keep it for the table's postfix to map.
                else if (CivilizationTable.Active) original = id;
                else
                {
                    like = (int)Civilization.Europe;
                    CoreLog.Once("civ:unknown" + id,
                        $"civilization {id} is not known here " +
                        "(a mod the host has is missing); using the first civilization");
                }
            }

            var skins = new PlayerSkins((Civilization)like, serializer.skinRegistry);
            // When original stays -1, the skins keep the civilization they were built for.
            if (original != -1) skins.civilization = (Civilization)original;
            return skins;
        }

        /// <summary>
        /// __state -1 tells the finalizer that nothing was swapped. For a registered mod id, the
        /// field holds the look-alike for the length of the game's getter, and RealId holds the
        /// true id.
        /// </summary>
        public static void LookupPrefix(PlayerSkins __instance, out int __state)
        {
            __state = -1;
            try
            {
                int real = (int)__instance.civilization;
                if (real >= 0 && real <= (int)Civilization.Mongols) return;
                if (!CivilizationRegistry.TryGetSkinsLike(real, out int like)) return;

                __state = real;
                RealId = real;
                __instance.civilization = (Civilization)like;
            }
            catch (System.Exception exception)
                { CoreLog.Once("civ:look", "skin lookup hook: " + exception.Message); }
        }

        public static System.Exception LookupFinalizer(PlayerSkins __instance, int __state,
            System.Exception __exception)
        {
            // RealId is cleared on every exit, including after a throw, so no later lookup sees a
            // stale id.
            RealId = -1;
            if (__state < 0) return __exception;

            // The field is restored only when the prefix swapped it, and the getter's exception is
            // passed on unchanged.
            try { __instance.civilization = (Civilization)__state; }
            catch (System.Exception exception)
                { CoreLog.Once("civ:look2", "skin lookup hook: " + exception.Message); }
            return __exception;
        }
    }

    /// On the host, in the lobby before the rules are frozen: a player on a
    /// mod civilization that is gone or that not everybody has is moved to the
    /// civilization it looks like, or to the first one.
    internal static class CivilizationGuard
    {
        public static void Run()
        {
            using var slow = CoreLog.Slow("civilization guard");
            try
            {
                // Only the host in a lobby, before the rules are frozen, moves players.
                if (!LobbyState.InLobby || !LobbyState.IsHost || LobbyState.RulesFrozen) return;

                foreach (Player player in UnityEngine.Object.FindObjectsOfType<Player>())
                {
                    // Only server-side Player objects are changed.
                    if (player == null || !player.IsServer) continue;

                    PlayerSkins skins = player.Skins;
                    if (skins == null) continue;
                    int id = (int)skins.civilization;
                    // Built-in ids are always allowed.
                    if (id < (int)Civilization.Mongols + 1) continue;

                    ModCivilization civilization = CivilizationRegistry.Find(id);
                    if (civilization == null || !LobbyState.EveryoneHasCivilization(civilization))
                    {
                        // The new skins carry no mod id. A removed civilization, or one without a
                        // look-alike, lands on Europe; otherwise the player gets the built-in
                        // civilization it looks like.
                        player.skins.Value = new PlayerSkins(
                            (Civilization)(civilization?.SkinsLike ?? (int)Civilization.Europe),
                            player.skinRegistry);

                        CoreLog.Warn(civilization != null
                            ? $"'{civilization.Name}' is not installed for everybody in the lobby; " +
                                "a player was moved to the civilization it looks like."
                            : $"civilization {id} was removed; a player was moved to Europe.");
                    }
                }
            }
            catch (System.Exception exception)
                { CoreLog.Once("civ:guard", "civilization guard: " + exception.Message); }
        }
    }

    /// The AI's build order sampler, for civilizations its lists have no order for:
    /// the order of the civilization it looks like is used.
    [HarmonyPatch(typeof(AIPlay), nameof(AIPlay.SampleBuildOrder))]
    internal static class AiBuildOrderHook
    {
        [HarmonyPrefix]
        public static void Prefix(AIPlay __instance, ref Civilization civilization)
        {
            try
            {
                int id = (int)civilization;
                if (id >= 0 && id <= (int)Civilization.Mongols) return;

                // The lists are initialised first when missing, so the BuildOrders.Loaded check
                // below runs after them and not before.
                if (__instance.buildOrders == null) __instance.InitBuildOrders();
                // A mod civilization that has its own loaded order keeps its id.
                if (BuildOrders.Loaded.Contains(id)) return;

                // Changing the ref parameter makes the game sample the look-alike's order.
                if (CivilizationRegistry.TryGetSkinsLike(id, out int skinsLike))
                    civilization = (Civilization)skinsLike;
            }
            catch (System.Exception exception) { CoreLog.Once("civ:ai", "AI build order hook: " + exception.Message); }
        }
    }

    /// The tech tree of an island on a mod civilization, or on a built-in one
    /// whose tree is replaced: the one the tech tree lookup serves.
    [HarmonyPatch(typeof(Statistics), nameof(Statistics.TechTree), MethodType.Getter)]
    internal static class StatisticsTechTreeHook
    {
        [HarmonyPrefix]
        public static bool Prefix(Statistics __instance, ref TechTree __result)
        {
            try
            {
                // An island without skins, or an unset island, leaves the game's getter to answer.
                PlayerSkins skins = __instance.island?.Skins;
                if (skins == null) return true;

                int id = (int)skins.civilization;
                // A built-in civilization is taken over only while its replacement tree is in
                // effect. A mod civilization is taken over only while it is registered.
                if (id >= 0 && id <= (int)Civilization.Mongols)
                {
                    if (!BuiltInChanges.TryGetTree(id, out _)) return true;
                }
                else if (CivilizationRegistry.Find(id) == null)
                    return true;

                Technologies technologies = __instance.technologies;
                if (technologies == null) return true;

                // This goes through the patched Technologies.TechTree, so the island gets the same
                // tree as every other lookup.
                __result = technologies.TechTree((Civilization)id);
                return false;
            }
            catch (System.Exception exception) { CoreLog.Once("civ:stats", "tech tree getter hook: " + exception.Message); }
            return true;
        }
    }

    /// Whether a technology is learnable on such an island: not yet learnt,
    /// allowed in the demo, and with no dependencies or one of them learnt.
    [HarmonyPatch(typeof(Statistics), nameof(Statistics.IsTechnologyLearnable))]
    internal static class StatisticsLearnableHook
    {
        [HarmonyPrefix]
        public static bool Prefix(Statistics __instance, Technology technology, ref bool __result)
        {
            try
            {
                PlayerSkins skins = __instance.island?.Skins;
                if (skins == null || technology == null) return true;

                int id = (int)skins.civilization;
                if (id >= 0 && id <= (int)Civilization.Mongols)
                {
                    if (!BuiltInChanges.TryGetTree(id, out _)) return true;
                }
                else if (CivilizationRegistry.Find(id) == null)
                    return true;

                var learnt = __instance.LearntTechnologies;
                if (learnt == null) return true;

                // A technology that has already been learnt is never learnable again.
                if (learnt.Contains(technology)) { __result = false; return false; }

                // In the Steam demo, Unlock_Mongols is the only technology that can be learnt.
                if (SteamworksInit.IsSteamAndDemo && technology.name != TechnologyName.Unlock_Mongols)
                { __result = false; return false; }

                // This reads the patched TechTree getter, so the dependencies come from the tree
                // this island really uses.
                TechTree tree = __instance.TechTree;
                if (tree == null) return true;

                var dependencies = tree.GetDependencies(technology);
                // No dependencies means learnable. Otherwise any single learnt dependency is
                // enough; for example, with dependencies A and B, learning B alone makes it
                // learnable.
                bool learnable = dependencies == null || dependencies.Length == 0;
                if (!learnable)
                {
                    foreach (Technology dependency in dependencies)
                        if (learnt.Contains(dependency)) { learnable = true; break; }
                }

                __result = learnable;
                return false;
            }
            catch (System.Exception exception) { CoreLog.Once("civ:learnable", "IsTechnologyLearnable hook: " + exception.Message); }
            return true;
        }
    }
}
