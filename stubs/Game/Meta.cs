// Stand-in for the game's Rules screen (namespace DiceKingdoms.Meta): the panel that shows a
// civilization's rules and its units, each unit row reading that unit's stats when its type is set;
// and for the game's generated settings enums (namespace DiceKingdoms.Generated): an AI seat's
// difficulty and strategy. Not the game's code.
using System.Runtime.CompilerServices;
using DiceKingdoms.Game;
using UnityEngine;

namespace DiceKingdoms.Meta
{
    /// <summary>The Rules panel, showing the rules of the civilization of its skins.</summary>
    public class Rules : MonoBehaviour
    {
        private PlayerSkins _skins;

        public Rules() { }
        public Rules(IntPtr pointer) : base(pointer) { }

        private Rules Own => Self as Rules ?? this;

        /// <summary>The skins whose civilization the panel shows.</summary>
        public PlayerSkins Skins { get => Own._skins; set => Own._skins = value; }

        /// <summary>Opened.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable() { }
    }

    /// <summary>One unit's row on the Rules panel: its type and the stats shown for it.</summary>
    public class RulesUnit : MonoBehaviour
    {
        private Unit.Type _unitType;
        private UnitStats.Stats _stats;

        public RulesUnit() { }
        public RulesUnit(IntPtr pointer) : base(pointer) { }

        private RulesUnit Own => Self as RulesUnit ?? this;

        /// <summary>The stats shown, read when the type was set.</summary>
        public UnitStats.Stats Stats => Own._stats;

        /// <summary>Setting the type reads its stats from the loaded unit stats.</summary>
        public Unit.Type UnitType
        {
            get => Own._unitType;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                var own = Own;
                own._unitType = value;
                var source = Resources.FindObjectsOfTypeAll<UnitStats>().FirstOrDefault();
                own._stats = source != null ? source[value] : null;
            }
        }
    }
}

namespace DiceKingdoms.Generated
{
    /// <summary>How well an AI seat plays (kept in the AI state at 0x3C, see Player.AIState).</summary>
    public enum AiDifficulty
    {
        Expert = 4,
        Master = 5,
    }

    /// <summary>How an AI seat picks its strategy (kept in the AI state at 0x44).</summary>
    public enum AiStrategy
    {
        Random = 0,
        Fixed = 1,
    }
}
