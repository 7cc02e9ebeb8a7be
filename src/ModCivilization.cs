using DiceKingdoms.Game;
using MelsaNex.ModCore.Tools;
using UnityEngine;

namespace MelsaNex.ModCore
{
    /// <summary>
    /// A playable civilization registered by a mod.
    /// </summary>
    public sealed class ModCivilization
    {
        /// <summary>
        /// Internal: civilizations are created through the registry, which assigns the id.
        /// </summary>
        internal ModCivilization(string key, int id, string name, System.Func<TechTree> techTree, int skinsLike)
        {
            Key = key;
            Id = id;
            Name = name;
            TechTree = techTree;
            SkinsLike = skinsLike;
        }

        /// <summary>Stable registration key.</summary>
        public string Key { get; }

        /// <summary>The civilization id, above the game's own.</summary>
        public int Id { get; }

        /// <summary>The name given when it was registered, the display fallback below.</summary>
        public string Name { get; }

        /// <summary>
        /// The name shown for it; falls back to the name it was registered with.
        /// </summary>
        public string DisplayName => CivilizationText.NameFor(Id, Name);

        /// <summary>
        /// Called for the tree; the civilization's own tree is served through the tech tree lookup.
        /// </summary>
        internal System.Func<TechTree> TechTree { get; }

        /// <summary>The built-in civilization its skins look like.</summary>
        public int SkinsLike { get; }

        /// <summary>Its skin models.</summary>
        public CivilizationSkins Skins { get; } = new CivilizationSkins();

        /// <summary>
        /// The mod that provides it. Empty when it cannot be attributed to a mod.
        /// </summary>
        public string ModId { get; internal set; } = "";

        /// <summary>Version of <see cref="ModId"/>. "0" when unattributable.</summary>
        public string ModVersion { get; internal set; } = "0";

        /// <summary>
        /// Removes the civilization from the registry.
        /// </summary>
        public void Remove() => CivilizationRegistry.Remove(this);
    }
}
