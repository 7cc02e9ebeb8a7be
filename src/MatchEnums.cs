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

// How well an AI seat plays, numbered as the game numbers its own (0 to 5).
public enum AiDifficulty
{
    Beginner = 0,
    Easy = 1,
    Normal = 2,
    Hard = 3,
    Expert = 4,
    Master = 5,
}

// How an AI seat picks its strategy, numbered as the game numbers its own (0 to 1).
public enum AiStrategy
{
    Random = 0,
    Fixed = 1,
}
