// Stand-in for the game's Steam platform library (namespace Fivemid.Platform.Steam). src/ imports
// the namespace (MatchPlayer.cs) but calls nothing in it, so the stand-in is one empty type that
// keeps the namespace present.
namespace Fivemid.Platform.Steam
{
    /// <summary>The game's Steam platform layer; nothing of it is reached.</summary>
    public static class SteamPlatform
    {
    }
}
