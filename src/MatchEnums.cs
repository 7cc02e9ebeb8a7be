namespace MelsaNex.ModCore;

// The part of a turn the match is in. None outside a match, or in a phase ModCore
// does not know.
public enum MatchPhase
{
    None,
    Start,
    Harvest,
    Disasters,
    Build,
    Combat,
    Win,
}

// How long a round's timers run, numbered as the game numbers its own.
public enum MatchTimerSpeed
{
    Fast = 0,
    Normal = 1,
    Slow = 2,
}
