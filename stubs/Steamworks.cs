// Stand-in for the Steam client library the game ships (namespaces Steamworks and Steamworks.Data),
// as the game's IL2CPP build exposes it: SteamClient, SteamMatchmaking with its lobby events typed
// as Il2CppSystem delegates, and the Lobby, Friend and SteamId structs. Not Steam: one in-process
// lobby. The local player and the other members each have member data, the lobby has its data and
// an owner. SteamHost is the host's and a test's side: it signs the local user in, makes the lobby
// and plays the other players (joining, leaving, writing their member data), raising the matching
// SteamMatchmaking event as Steam would.
using System.Runtime.CompilerServices;
using Steamworks.Data;

namespace Steamworks
{
    /// <summary>A Steam account id.</summary>
    public struct SteamId
    {
        public ulong Value;

        public SteamId(ulong value) { Value = value; }
    }

    /// <summary>A Steam user as seen by the local client: their id, and their persona name.</summary>
    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid) { Id = steamid; }

        /// <summary>The user's persona name, "" for a user this client has never heard of.</summary>
        public string Name => SteamHost.NameOf(Id.Value);
    }

    /// <summary>The Steam client of the local user.</summary>
    public static class SteamClient
    {
        private static bool _valid;

        /// <summary>True between a successful Init and Shutdown.</summary>
        public static bool IsValid => _valid;

        /// <summary>The signed-in user's id (0 when no one is signed in).</summary>
        public static SteamId SteamId => new SteamId(SteamHost.LocalId);

        /// <summary>Connects to the running Steam client; throws when it is not running (no one signed in).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            if (SteamHost.LocalId == 0)
                throw new Exception("Steam is not running: no user is signed in");
            _valid = true;
        }

        /// <summary>Raises the callbacks Steam has queued for this client.</summary>
        public static void RunCallbacks() => SteamMatchmaking.Run();
    }

    /// <summary>
    /// Lobby callbacks. Steam queues them and its callback runner raises them one after another,
    /// never inside a handler. What the local client writes itself (Lobby.SetData, SetMemberData)
    /// comes back on the next SteamClient.RunCallbacks, as the game pumps Steam each frame; what
    /// SteamHost plays arrives at once, after anything still queued.
    /// </summary>
    public static class SteamMatchmaking
    {
        /// <summary>The local player entered a lobby (created or joined it).</summary>
        public static Il2CppSystem.Action<Lobby> OnLobbyEntered { get; set; }
        /// <summary>The lobby's data or its owner changed.</summary>
        public static Il2CppSystem.Action<Lobby> OnLobbyDataChanged { get; set; }
        /// <summary>A member's data changed (the local player's too).</summary>
        public static Il2CppSystem.Action<Lobby, Friend> OnLobbyMemberDataChanged { get; set; }
        public static Il2CppSystem.Action<Lobby, Friend> OnLobbyMemberJoined { get; set; }
        public static Il2CppSystem.Action<Lobby, Friend> OnLobbyMemberLeave { get; set; }
        public static Il2CppSystem.Action<Lobby, Friend> OnLobbyMemberDisconnected { get; set; }
        /// <summary>A member was kicked: the lobby, the member, the one who kicked them.</summary>
        public static Il2CppSystem.Action<Lobby, Friend, Friend> OnLobbyMemberKicked { get; set; }
        /// <summary>A member was banned: the lobby, the member, the one who banned them.</summary>
        public static Il2CppSystem.Action<Lobby, Friend, Friend> OnLobbyMemberBanned { get; set; }

        private static readonly Queue<Action> Pending = new();
        private static bool _running;

        /// <summary>Queues a callback for the next run of the queue.</summary>
        internal static void Post(Action callback) => Pending.Enqueue(callback);

        /// <summary>Queues a callback and runs the queue.</summary>
        internal static void Raise(Action callback)
        {
            Post(callback);
            Run();
        }

        /// <summary>Raises every queued callback in order, unless a run is under way already.</summary>
        internal static void Run()
        {
            if (_running)
                return;
            _running = true;
            Exception first = null;
            try
            {
                while (Pending.Count > 0)
                {
                    try { Pending.Dequeue()(); }
                    catch (Exception ex) { first ??= ex; }
                }
            }
            finally
            {
                _running = false;
            }
            if (first != null)
                throw first;
        }
    }

    /// <summary>
    /// The host's and a test's side of Steam: who the local user is, and the one lobby with the
    /// other players in it. Every change that Steam would report to the local client raises the
    /// matching SteamMatchmaking event, while the local player is in the lobby.
    /// </summary>
    public static class SteamHost
    {
        private static readonly Dictionary<ulong, string> Names = new();
        private static ulong _nextLobby = 0x0186000000000001UL;

        /// <summary>The signed-in local user's id, 0 before SignIn.</summary>
        public static ulong LocalId { get; private set; }

        /// <summary>The one lobby: made by CreateLobby or OpenLobby; null before that.</summary>
        internal static LobbyRoom Room { get; private set; }

        /// <summary>The lobby (whether or not the local player is in it), or null.</summary>
        public static Lobby? CurrentLobby => Room == null ? null : new Lobby(new SteamId(Room.Id));

        /// <summary>True while the local player is a member of the lobby and Steam is up.</summary>
        public static bool LocalInLobby => Room != null && SteamClient.IsValid && Room.Members.Contains(LocalId);

        internal static string NameOf(ulong id) =>
            Names.TryGetValue(id, out var name) ? name : "";

        /// <summary>The user the Steam client runs as. Call before SteamClient.Init.</summary>
        public static void SignIn(ulong steamId, string name)
        {
            LocalId = steamId;
            Names[steamId] = name ?? "";
        }

        /// <summary>
        /// The local player creates a lobby and enters it as its owner: OnLobbyEntered. A lobby the
        /// local player is still in is left first, through Lobby.Leave as the game leaves it.
        /// </summary>
        public static Lobby CreateLobby()
        {
            LeaveCurrent();
            Room = new LobbyRoom(_nextLobby++, LocalId);
            var lobby = CurrentLobby.Value;
            SteamMatchmaking.Raise(() => SteamMatchmaking.OnLobbyEntered?.Invoke(lobby));
            return lobby;
        }

        /// <summary>
        /// Another player's lobby, with them as its owner and only member; the local player is not in
        /// it yet, so nothing is raised. Set its data and let others join, then Enter it.
        /// </summary>
        public static Lobby OpenLobby(ulong ownerId, string ownerName)
        {
            LeaveCurrent();
            Names[ownerId] = ownerName ?? "";
            Room = new LobbyRoom(_nextLobby++, ownerId);
            return CurrentLobby.Value;
        }

        /// <summary>The local player joins the lobby as a client: OnLobbyEntered.</summary>
        public static void Enter()
        {
            RequireRoom().Members.Add(LocalId);
            var lobby = CurrentLobby.Value;
            SteamMatchmaking.Raise(() => SteamMatchmaking.OnLobbyEntered?.Invoke(lobby));
        }

        /// <summary>Another player joins: OnLobbyMemberJoined.</summary>
        public static void Join(ulong steamId, string name)
        {
            var room = RequireRoom();
            Names[steamId] = name ?? "";
            bool told = LocalInLobby;
            room.Members.Add(steamId);
            var lobby = CurrentLobby.Value;
            var member = new Friend(new SteamId(steamId));
            if (told)
                SteamMatchmaking.Raise(() => SteamMatchmaking.OnLobbyMemberJoined?.Invoke(lobby, member));
        }

        /// <summary>A member leaves: OnLobbyMemberLeave (the local player leaves through Lobby.Leave).</summary>
        public static void Leave(ulong steamId) =>
            Remove(steamId, (lobby, member) => SteamMatchmaking.OnLobbyMemberLeave?.Invoke(lobby, member));

        /// <summary>A member loses their connection: OnLobbyMemberDisconnected.</summary>
        public static void Disconnect(ulong steamId) =>
            Remove(steamId, (lobby, member) => SteamMatchmaking.OnLobbyMemberDisconnected?.Invoke(lobby, member));

        /// <summary>A member is kicked by another: OnLobbyMemberKicked.</summary>
        public static void Kick(ulong steamId, ulong byId)
        {
            var admin = new Friend(new SteamId(byId));
            Remove(steamId, (lobby, member) => SteamMatchmaking.OnLobbyMemberKicked?.Invoke(lobby, member, admin));
        }

        /// <summary>A member is banned by another: OnLobbyMemberBanned.</summary>
        public static void Ban(ulong steamId, ulong byId)
        {
            var admin = new Friend(new SteamId(byId));
            Remove(steamId, (lobby, member) => SteamMatchmaking.OnLobbyMemberBanned?.Invoke(lobby, member, admin));
        }

        /// <summary>Another member becomes the owner: OnLobbyDataChanged.</summary>
        public static void SetOwner(ulong steamId)
        {
            var room = RequireRoom();
            if (room.Owner == steamId)
                return;
            room.Owner = steamId;
            RaiseDataChanged();
        }

        /// <summary>Lobby data written by the owner, whoever that is: OnLobbyDataChanged if it changed.</summary>
        public static void SetData(string key, string value)
        {
            if (RequireRoom().Write(key, value))
                RaiseDataChanged();
        }

        /// <summary>
        /// Another member's data, as that member writes it: OnLobbyMemberDataChanged if it changed.
        /// The local player's own data is set through Lobby.SetMemberData.
        /// </summary>
        public static void SetMemberData(ulong steamId, string key, string value)
        {
            if (RequireRoom().WriteMember(steamId, key, value))
                RaiseMemberDataChanged(steamId);
        }

        /// <summary>Any member's data (the local player's too), "" when unset; for reading back.</summary>
        public static string MemberData(ulong steamId, string key) =>
            Room != null && Room.MemberData.TryGetValue(steamId, out var data)
            && data.TryGetValue(key, out var value) ? value : "";

        // ----- What the Lobby struct and the others share -----

        /// <param name="now">False for the local client's own writes, which wait for RunCallbacks.</param>
        internal static void RaiseDataChanged(bool now = true)
        {
            if (!LocalInLobby)
                return;
            var lobby = CurrentLobby.Value;
            (now ? (Action<Action>)SteamMatchmaking.Raise : SteamMatchmaking.Post)(() => SteamMatchmaking.OnLobbyDataChanged?.Invoke(lobby));
        }

        internal static void RaiseMemberDataChanged(ulong steamId, bool now = true)
        {
            if (!LocalInLobby)
                return;
            var lobby = CurrentLobby.Value;
            var member = new Friend(new SteamId(steamId));
            (now ? (Action<Action>)SteamMatchmaking.Raise : SteamMatchmaking.Post)(() => SteamMatchmaking.OnLobbyMemberDataChanged?.Invoke(lobby, member));
        }

        /// <summary>
        /// Takes a member out and tells the local client (the local player too, if it is the one
        /// taken out). An owner who goes hands the lobby to the first member left, which Steam
        /// reports as a lobby data change; the last member out closes the lobby.
        /// </summary>
        internal static void Remove(ulong steamId, Action<Lobby, Friend> report)
        {
            var room = RequireRoom();
            bool told = LocalInLobby;
            bool stillTold = told && steamId != LocalId;
            room.Members.Remove(steamId);
            room.MemberData.Remove(steamId);
            bool ownerMoved = false;
            if (room.Owner == steamId && room.Members.Count > 0)
            {
                room.Owner = room.Members[0];
                ownerMoved = true;
            }
            var lobby = CurrentLobby.Value;
            var member = new Friend(new SteamId(steamId));
            if (room.Members.Count == 0)
                Room = null;
            if (told)
                SteamMatchmaking.Raise(() => report(lobby, member));
            if (ownerMoved && stillTold)
                RaiseDataChanged();
        }

        internal static LobbyRoom RoomOf(Lobby lobby) =>
            Room != null && Room.Id == lobby.Id.Value ? Room : null;

        private static LobbyRoom RequireRoom() =>
            Room ?? throw new InvalidOperationException("there is no lobby: CreateLobby or OpenLobby first");

        private static void LeaveCurrent()
        {
            if (LocalInLobby)
                CurrentLobby.Value.Leave();
        }
    }

    /// <summary>What Steam's servers keep of a lobby.</summary>
    internal sealed class LobbyRoom
    {
        public readonly ulong Id;
        public ulong Owner;
        public readonly List<ulong> Members = new();
        public readonly Dictionary<string, string> Data = new();
        public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new();

        public LobbyRoom(ulong id, ulong owner)
        {
            Id = id;
            Owner = owner;
            Members.Add(owner);
        }

        /// <summary>Sets a lobby value ("" deletes it); true if it changed.</summary>
        public bool Write(string key, string value) => Write(Data, key, value);

        public bool WriteMember(ulong steamId, string key, string value)
        {
            if (!MemberData.TryGetValue(steamId, out var data))
                MemberData[steamId] = data = new Dictionary<string, string>();
            return Write(data, key, value);
        }

        private static bool Write(Dictionary<string, string> data, string key, string value)
        {
            value ??= "";
            data.TryGetValue(key, out var before);
            if ((before ?? "") == value)
                return false;
            if (value.Length == 0)
                data.Remove(key);
            else
                data[key] = value;
            return true;
        }
    }
}

namespace Steamworks.Data
{
    /// <summary>
    /// A Steam lobby, known by its id. What it holds is read from Steam, and only while the local
    /// player is in it; outside it reads empty and refuses writes.
    /// </summary>
    public struct Lobby
    {
        public SteamId Id { get; }

        public Lobby(SteamId id) { Id = id; }

        /// <summary>The room, if the local player is in this lobby.</summary>
        private LobbyRoom Joined => SteamHost.LocalInLobby ? SteamHost.RoomOf(this) : null;

        public Friend Owner => Joined is { } room ? new Friend(new SteamId(room.Owner)) : default;

        /// <summary>Every member, the local player among them, in the order they joined.</summary>
        public Il2CppSystem.Collections.Generic.IEnumerable<Friend> Members =>
            new Il2CppSystem.Collections.Generic.IEnumerable<Friend>(
                Joined?.Members.Select(id => new Friend(new SteamId(id))).ToArray() ?? Array.Empty<Friend>());

        /// <summary>A lobby value, "" when unset.</summary>
        public string GetData(string key) =>
            Joined is { } room && room.Data.TryGetValue(key, out var value) ? value : "";

        /// <summary>Sets a lobby value; only the owner may, anyone else gets false.</summary>
        public bool SetData(string key, string value)
        {
            var room = Joined;
            if (room == null || room.Owner != SteamHost.LocalId)
                return false;
            if (room.Write(key, value))
                SteamHost.RaiseDataChanged(now: false);
            return true;
        }

        /// <summary>A member's value, "" when unset or when they are not in the lobby.</summary>
        public string GetMemberData(Friend member, string key) =>
            Joined is { } room && room.MemberData.TryGetValue(member.Id.Value, out var data)
            && data.TryGetValue(key, out var value) ? value : "";

        /// <summary>Sets one of the local player's own member values.</summary>
        public void SetMemberData(string key, string value)
        {
            var room = Joined;
            if (room == null)
                return;
            if (room.WriteMember(SteamHost.LocalId, key, value))
                SteamHost.RaiseMemberDataChanged(SteamHost.LocalId, now: false);
        }

        /// <summary>The local player leaves; the others would be told, the local client is not.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Leave()
        {
            if (Joined == null)
                return;
            SteamHost.Remove(SteamHost.LocalId, (lobby, member) => { });
        }
    }
}
