// Stand-in for the game's networking of skins (namespace DiceKingdoms.Network):
// PlayerSkinsSerialization writes a player's skins as their civilization, one signed byte, and reads
// them back as skins built from its skin registry, with MLAPI's bit writer and reader; the two
// stream methods are the lambdas its OnEnable hands the network variables, each doing the same
// byte on its own (not through the two methods above). Not the game's code.
using System.Runtime.CompilerServices;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using MLAPI.Serialization;
using MLAPI.Serialization.Pooled;
using UnityEngine;

namespace DiceKingdoms.Network
{
    public class PlayerSkinsSerialization : MonoBehaviour
    {
        public SkinRegistry skinRegistry;

        public PlayerSkinsSerialization() { }
        public PlayerSkinsSerialization(IntPtr pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WritePlayerSkins(BitWriter writer, PlayerSkins skins) =>
            writer.WriteSByte((sbyte)skins.civilization);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerSkins ReadPlayerSkins(BitReader reader) =>
            new PlayerSkins((Civilization)reader.ReadSByte(), skinRegistry);

        /// <summary>Writes skins to a stream (the network variable's encoder).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnEnable_b__5_0(Il2CppSystem.IO.Stream stream, PlayerSkins skins)
        {
            new BitWriter(stream).WriteSByte((sbyte)skins.civilization);
        }

        /// <summary>Reads skins from a stream (the network variable's decoder).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerSkins _OnEnable_b__5_1(Il2CppSystem.IO.Stream stream)
        {
            using var reader = PooledBitReader.Get(stream);
            return new PlayerSkins((Civilization)reader.ReadSByte(), skinRegistry);
        }
    }
}
