// Stand-in for the PelroTec server: the room hub (/hubs/room). Operators join a room by invite; the
// customer's agent registers its computer and owns the room. Signals and chat go to the participant
// named or to the room.
using Microsoft.AspNetCore.SignalR;

namespace PelroTec.Server;

public sealed class RoomHub(State s) : Hub
{
    Participant Me => Context.Items.TryGetValue("p", out var p) && p is Participant me
        ? me : throw new HubException("not_joined");

    Room MyRoom => s.Rooms.FirstOrDefault(r => r.Participants.Contains(Me)) ?? throw new HubException("room_closed");

    void Bind(Participant p)
    {
        p.ConnectionId = Context.ConnectionId;
        Context.Items["p"] = p;
    }

    static object Join(Room room, Participant p) => new
    {
        participantTicket = p.Ticket,
        customerName = room.CustomerName,
        iceServers = Array.Empty<object>(),
        participants = room.Participants.Select(State.ParticipantJson),
        state = p.State,
    };

    Task ToRoom(Room room, string method, object?[] args, Participant? except = null) =>
        Task.WhenAll(room.Participants.Where(p => p.Online && p != except)
            .Select(p => Clients.Client(p.ConnectionId!).SendCoreAsync(method, args)));

    Task Roster(Room room) => ToRoom(room, "Participants", [room.Participants.Select(State.ParticipantJson).ToList()]);

    // ---- operators ----

    public async Task<object> JoinAsOperator(string invite, string name, string prefs)
    {
        Room room; Participant p; object result;
        lock (s.Gate)
        {
            room = s.RoomOfInvite(invite, out var info) ?? throw new HubException("ticket_invalid");
            if (room.Ended) throw new HubException("room_closed");
            p = new Participant { Role = "operator", Name = info!.User?.FullName is { Length: > 0 } n ? n : name, User = info.User, Prefs = prefs };
            if (info.Approved) p.State = "approved";
            if (info.User != null) room.Participants.RemoveAll(x => x.User == info.User && !x.Online);
            room.Participants.Add(p);
            Bind(p);
            result = Join(room, p);
        }
        await Roster(room);
        if (p.State == "pending" && room.Customer is { Online: true } customer)
            await AskConsent(room, customer, p);
        return result;
    }

    Task AskConsent(Room room, Participant customer, Participant op) =>
        Clients.Client(customer.ConnectionId!).SendAsync("ConsentRequest", op.Id, op.Name, op.User?.Title ?? "",
            op.User?.Photo is { } ph ? Convert.ToBase64String(ph) : null, op.User != null);

    public async Task<object> Resume(string ticket)
    {
        Room room; Participant p; string? old; object result;
        lock (s.Gate)
        {
            room = s.Rooms.FirstOrDefault(r => r.Participants.Any(x => x.Ticket == ticket)) ?? throw new HubException("ticket_invalid");
            if (room.Ended) throw new HubException("room_closed");
            p = room.Participants.First(x => x.Ticket == ticket);
            old = p.ConnectionId;
            Bind(p);
            result = Join(room, p);
        }
        if (old != null && old != Context.ConnectionId) await Clients.Client(old).SendAsync("Replaced");
        if (p.Role == "customer") await ToRoom(room, "CustomerOnline", [], p);
        await Roster(room);
        return result;
    }

    public async Task Signal(string target, string type, string payload)
    {
        string? conn;
        lock (s.Gate) conn = MyRoom.Participants.FirstOrDefault(p => p.Id == target)?.ConnectionId;
        if (conn == null) throw new HubException("target_offline");
        await Clients.Client(conn).SendAsync("Signal", Me.Id, type, payload);
    }

    public Task Chat(string text)
    {
        var room = MyRoom;
        return ToRoom(room, "Chat", [State.NewToken(8), Me.Name, Me.Role, text, DateTimeOffset.Now], Me);
    }

    public async Task UpdatePrefs(string prefs)
    {
        Me.Prefs = prefs;
        if (MyRoom.Customer is { Online: true } c) await Clients.Client(c.ConnectionId!).SendAsync("Prefs", Me.Id, prefs);
    }

    public string CreateInvite()
    {
        lock (s.Gate)
        {
            if (Me.State != "approved") throw new HubException("forbidden");
            return s.Invite(MyRoom, null, true);
        }
    }

    public object ListColleagues()
    {
        lock (s.Gate)
        {
            var me = Me.User ?? throw new HubException("account_required");
            var room = MyRoom;
            return s.Seed.Users.Where(u => u != me).Select(u => new
            {
                id = u.Id.ToString(), name = u.FullName, title = u.Title, online = s.UserOnline(u),
                inRoom = room.Participants.Any(p => p.User == u && p.Online),
            }).ToList();
        }
    }

    public string InviteColleague(string userId)
    {
        lock (s.Gate)
        {
            if (Me.User == null) throw new HubException("account_required");
            if (Me.State != "approved") throw new HubException("forbidden");
            var room = MyRoom;
            var user = s.Seed.Users.FirstOrDefault(u => u.Id.ToString() == userId) ?? throw new HubException("not_found");
            if (room.Participants.Any(p => p.User == user && p.Online)) throw new HubException("already_in_room");
            s.ColleagueInvites.Add(new ColleagueInvite { To = user, From = Me, Room = room });
            return user.FullName;
        }
    }

    public async Task Leave()
    {
        Room room;
        lock (s.Gate)
        {
            room = MyRoom;
            room.Participants.Remove(Me);
            Me.ConnectionId = null;
        }
        await Roster(room);
    }

    public async Task EndRoom()
    {
        Room room;
        lock (s.Gate)
        {
            room = MyRoom;
            if (Me.State != "approved") throw new HubException("forbidden");
            room.Ended = true;
        }
        await ToRoom(room, "RoomEnded", [Me.Name]);
    }

    // ---- the customer's agent ----

    /// <summary>The agent registers its computer: the same device key keeps its Connect ID. A new room is
    /// opened with a fresh password; operators left in the previous one hear that the computer restarted.</summary>
    public async Task<object> RegisterHost(string deviceKey, string label, string? token)
    {
        Device device; Room? previous; Participant me; object result;
        lock (s.Gate)
        {
            if (string.IsNullOrWhiteSpace(deviceKey)) throw new HubException("validation_error");
            device = s.Devices.FirstOrDefault(d => d.Key == deviceKey) ?? new Device { Key = deviceKey, ConnectId = s.NewConnectId(), Name = label };
            if (!s.Devices.Contains(device)) s.Devices.Add(device);
            if (token != null && s.Tokens.TryGetValue(token, out var user) && user.ConnectId == null) user.ConnectId = device.ConnectId;
            previous = device.Room is { Ended: false } r && r.Participants.Any(p => p.Role == "operator") ? r : null;
            if (previous != null) previous.Ended = true;
            device.Password = State.NewPassword();
            device.WrongPasswords = 0;
            var room = new Room { Device = device };
            me = new Participant { Role = "customer", Name = device.Name.Length > 0 ? device.Name : label, State = "approved" };
            room.Participants.Add(me);
            s.Rooms.Add(room);
            device.Room = room;
            Bind(me);
            result = new { connectId = device.ConnectId, password = device.Password, participantTicket = me.Ticket, iceServers = Array.Empty<object>() };
        }
        if (previous != null) await ToRoom(previous, "HostRestarted", ["restart"]);
        return result;
    }

    public string RotatePassword()
    {
        lock (s.Gate)
        {
            var device = MyRoom.Device ?? throw new HubException("forbidden");
            device.Password = State.NewPassword();
            device.WrongPasswords = 0;
            return device.Password;
        }
    }

    public async Task Consent(string operatorId, bool approved, bool control, bool files)
    {
        Room room; Participant? op;
        lock (s.Gate)
        {
            room = MyRoom;
            if (Me.Role != "customer") throw new HubException("forbidden");
            op = room.Participants.FirstOrDefault(p => p.Id == operatorId && p.Role == "operator");
            if (op == null) throw new HubException("not_found");
            if (approved) op.State = "approved";
            else room.Participants.Remove(op);
        }
        if (op.Online) await Clients.Client(op.ConnectionId!).SendAsync(approved ? "Approved" : "Rejected");
        await Roster(room);
    }

    public async Task EndSupport()
    {
        Room room;
        lock (s.Gate)
        {
            room = MyRoom;
            if (Me.Role != "customer") throw new HubException("forbidden");
            room.Ended = true;
        }
        await ToRoom(room, "RoomEnded", [Me.Name], Me);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (!Context.Items.TryGetValue("p", out var o) || o is not Participant p) return;
        Room? room;
        lock (s.Gate)
        {
            if (p.ConnectionId != Context.ConnectionId) return;
            p.ConnectionId = null;
            room = s.Rooms.FirstOrDefault(r => !r.Ended && r.Participants.Contains(p));
        }
        if (room == null) return;
        if (p.Role == "customer") await ToRoom(room, "ParticipantOffline", [p.Id]);
        await Roster(room);
    }
}
