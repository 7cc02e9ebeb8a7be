namespace MelsaNex.ModCore;

/// <summary>A lobby member as the platform reports it, without naming the transport's types.</summary>
public readonly record struct LobbyMember(ulong SteamId, string Name, bool IsHost, bool IsLocal, bool IsConnected);
