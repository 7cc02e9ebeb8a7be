using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using UnityEngine;

namespace MelsaNex.ModCore
{
    /// <summary>
    /// Replacements for the tech trees of the game's built-in civilizations,
    /// one slot per civilization.
    ///
    /// A replacement is in effect only while its mod is switched on and its
    /// rule is set; in a lobby every other member must have the rule too, and
    /// while a match runs the decision is kept for that match.
    /// </summary>
    internal static class BuiltInChanges
    {
        internal sealed class TreeReplacement
        {
            public System.Func<TechTree> Provider;
            public LobbyRule<bool> Rule;
            public TechTree Cached;
            /// <summary>
            /// The decision taken at the first lookup of a running match; null whenever no match is
            /// running, so the next match decides again.
            /// </summary>
            public bool? Frozen;
        }

        /// <summary>
        /// Indexed by built-in civilization id.
        /// </summary>
        internal static readonly TreeReplacement[] Trees = new TreeReplacement[CivilizationRegistry.FirstId];

        public static bool TryGetTree(int id, out TechTree tree)
        {
            tree = null;
            if (id < 0 || id >= Trees.Length) return false;

            TreeReplacement replacement = Trees[id];
            if (replacement == null || !Active(replacement)) return false;

            if (replacement.Cached == null)
            {
                // A failing provider leaves Cached null, so it is tried again on the next call;
                // the log key per id keeps it to one message.
                try { replacement.Cached = replacement.Provider(); }
                catch (System.Exception exception)
                {
                    CoreLog.Once("builtin:tree:" + id, "replacement tech tree of " +
                        ((Civilization)id) + " failed: " + exception);
                }
            }

            // A cached tree is only served after Active passed, so switching the rule off hides it
            // without dropping the cache.
            tree = replacement.Cached;
            return tree != null;
        }

        private static bool Active(TreeReplacement replacement)
        {
            if (!ModSwitches.IsOn(replacement.Rule.ModId))
            {
                replacement.Frozen = null;
                return false;
            }

            // Outside a lobby only the local rule counts.
            if (!LobbyState.InLobby)
            {
                replacement.Frozen = null;
                return replacement.Rule.Value;
            }

            // Kept for the running match: switching the rule mid-match changes nothing.
            if (LobbyState.MatchRunning)
            {
                if (replacement.Frozen ==  null)
                    replacement.Frozen = Live(replacement);
                return replacement.Frozen.Value;
            }

            replacement.Frozen = null;
            return Live(replacement);
        }

        private static bool Live(TreeReplacement replacement)
        {
            return replacement.Rule.Value &&
                EveryoneHas(replacement.Rule);
        }

        internal static bool EveryoneHas(ILobbyRule rule)
        {
            string tag = LobbyRuleRegistry.TagOf(rule);
            foreach (LobbyMember member in LobbyState.Members)
            {
                if (member.IsLocal) continue;
                if (!LobbyState.MemberHasKey(member.SteamId, tag)) return false;
            }

            return true;
        }
    }
}
