using System;
using DiceKingdoms.Game;

namespace MelsaNex.ModCore;

// Rules the host sets in the pre-match lobby, read straight off the game's LobbySettings,
// so a mod never has to keep its own copy.
public sealed class MatchSettings
{
    internal MatchSettings() { }

    private static LobbySettings Game
    {
        // With no game, or any failure reading it, this gives null, so every setting below falls
        // back.
        get { try { return MatchState.Game?.LobbySettings; } catch { return null; } }
    }

    // How long a round's timers run.
    public MatchTimerSpeed TimerSpeed
    {
        // With no lobby settings this reads 0 as a speed. If reading throws, it gives Fast.
        get { try { return (MatchTimerSpeed)(int)(Game?.timerSpeed.Value ?? 0); } catch { return MatchTimerSpeed.Fast; } }
    }

    public bool MultiMeteor => Read(static s => s.MultiMeteor);
    public bool Teams => Read(static s => s.Teams);

    public bool WonderVictory => Read(static s => s.WonderVictory);

    private static bool Read(Func<LobbySettings, bool> get)
    {
        // Missing settings and exceptions both read as false.
        try { LobbySettings settings = Game; return settings != null && get(settings); }
        catch { return false; }
    }
}
