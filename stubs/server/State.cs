// Stand-in for the PelroTec server: its in-memory data, loaded from seed.json at start.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroTec.Server;

public sealed class Seed
{
    public string Firm { get; set; } = "";
    public string? PocKey { get; set; }
    public bool Require2fa { get; set; }
    public List<string> DeployTokens { get; set; } = new();
    public List<User> Users { get; set; } = new();
    public List<Group> Groups { get; set; } = new();
    public List<Module> Modules { get; set; } = new();
    public List<SeedRequest> Requests { get; set; } = new();
}

public sealed class User
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Title { get; set; } = "";
    public string Role { get; set; } = "operator";
    public string? TotpSecret { get; set; }
    [JsonIgnore] public byte[]? Photo { get; set; }
    [JsonIgnore] public string? ConnectId { get; set; }
    [JsonIgnore] public DateTimeOffset SeenAt { get; set; }
    [JsonIgnore] public HashSet<string> HiddenRequests { get; } = new();
}

public sealed class Group
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class Module
{
    public string Code { get; set; } = "";
    public string Company { get; set; } = "";
    public Guid? GroupId { get; set; }
    public JsonElement Host { get; set; }
}

public sealed class SeedRequest
{
    public string No { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Group { get; set; } = "";
    public string? ConnectId { get; set; }
    public string? Computer { get; set; }
    public List<Field> Fields { get; set; } = new();
}

public sealed record Field(string Label, string Value);

public sealed class Computer
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid? GroupId { get; set; }
    public string ConnectId { get; set; } = "";
    public string Alias { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Password { get; set; }
    public string? UpdatedBy { get; set; }
}

/// <summary>A computer known to the server: enrolled by the setup or registered by a running agent.</summary>
public sealed class Device
{
    public string Key { get; init; } = "";
    public string ConnectId { get; init; } = "";
    public string Name { get; set; } = "";
    public Guid? GroupId { get; set; }
    public string? Password { get; set; }
    public int WrongPasswords { get; set; }
    public DateTimeOffset LockedUntil { get; set; }
    public Room? Room { get; set; }
}

public sealed class Participant
{
    public string Id { get; } = PelroTec.Server.State.NewToken(9);
    public string Ticket { get; } = PelroTec.Server.State.NewToken(24);
    public string Role { get; init; } = "operator";
    public string Name { get; set; } = "";
    public User? User { get; init; }
    public string State { get; set; } = "pending";
    public string? ConnectionId { get; set; }
    public string Prefs { get; set; } = "{}";
    public bool Online => ConnectionId != null;
}

public sealed class Room
{
    public string Id { get; } = State.NewToken(12);
    public Device? Device { get; init; }
    public Request? Request { get; init; }
    public List<Participant> Participants { get; } = new();
    public Dictionary<string, InviteInfo> Invites { get; } = new();
    public bool Ended { get; set; }
    public Participant? Customer => Participants.FirstOrDefault(p => p.Role == "customer");
    public string CustomerName => Customer?.Name ?? Device?.Name ?? Request?.Seed.FullName ?? "";
}

/// <summary>Who an invite is for, and whether the operator joins approved (a team invite).</summary>
public sealed record InviteInfo(User? User, bool Approved);

public sealed class Request
{
    public string Id { get; } = State.NewToken(10);
    public SeedRequest Seed { get; init; } = new();
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.Now;
    public string Status { get; set; } = "waiting";
    public string? AssignedTo { get; set; }
    public Room? Room { get; set; }
}

public sealed class ColleagueInvite
{
    public string Id { get; } = State.NewToken(10);
    public User To { get; init; } = null!;
    public Participant From { get; init; } = null!;
    public Room Room { get; init; } = null!;
    public DateTimeOffset ExpiresAt { get; } = DateTimeOffset.Now.AddMinutes(2);
}

/// <summary>An error the program tells apart by its code (ProblemDetails title or hub error).</summary>
public sealed class ApiError(string code, int status = 400, string? detail = null) : Exception(code)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
    public string? Detail { get; } = detail;
}

public sealed class State
{
    public const int MaxWrongPasswords = 5;
    public readonly object Gate = new();
    public Seed Seed { get; }
    public Dictionary<string, User> Tokens { get; } = new();
    public HashSet<string> LimitedTokens { get; } = new();
    public List<Group> Groups { get; }
    public List<Computer> Computers { get; } = new();
    public List<Device> Devices { get; } = new();
    public List<Request> Requests { get; }
    public List<Room> Rooms { get; } = new();
    public List<ColleagueInvite> ColleagueInvites { get; } = new();
    public string? UpdateDir { get; }

    public State(Seed seed, string? updateDir)
    {
        Seed = seed;
        Groups = seed.Groups.ToList();
        Requests = seed.Requests.Select(r => new Request { Seed = r }).ToList();
        UpdateDir = updateDir;
    }

    public static string NewToken(int length)
    {
        const string chars = "abcdefghijkmnpqrstuvwxyz23456789";
        return new string(RandomNumberGenerator.GetItems<char>(chars, length));
    }

    public static string NewPassword() => new(RandomNumberGenerator.GetItems<char>("abcdefghjkmnpqrstuvwxyz23456789", 6));

    public string NewConnectId()
    {
        string id;
        do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
        while (Devices.Any(d => d.ConnectId == id));
        return id;
    }

    /// <summary>RFC 6238 code of a base32 secret for the 30-second step at the given offset.</summary>
    public static string Totp(string secret, long step)
    {
        var key = Base32(secret);
        var msg = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        var hash = HMACSHA1.HashData(key, msg);
        int o = hash[^1] & 0x0F;
        int bin = ((hash[o] & 0x7F) << 24) | (hash[o + 1] << 16) | (hash[o + 2] << 8) | hash[o + 3];
        return (bin % 1_000_000).ToString("D6");
    }

    public static bool TotpOk(string secret, string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        return Enumerable.Range(-1, 3).Any(d => Totp(secret, step + d) == code.Trim());
    }

    static byte[] Base32(string s)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bits = 0; var value = 0; var output = new List<byte>();
        foreach (var c in s.TrimEnd('=').ToUpperInvariant())
        {
            value = (value << 5) | alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8) { output.Add((byte)(value >> (bits - 8))); bits -= 8; }
        }
        return output.ToArray();
    }

    public bool UserOnline(User u) => DateTimeOffset.Now - u.SeenAt < TimeSpan.FromSeconds(60)
        || Rooms.Any(r => !r.Ended && r.Participants.Any(p => p.User == u && p.Online));

    public bool DeviceOnline(string connectId) => Devices.Any(d => d.ConnectId == connectId && d.Room?.Customer?.Online == true);

    public Room? RoomOfInvite(string invite, out InviteInfo? info)
    {
        info = null;
        foreach (var r in Rooms)
            if (r.Invites.Remove(invite, out info)) return r;
        return null;
    }

    /// <summary>A one-time invite into a room for an operator (the operator URL's #i=).</summary>
    public string Invite(Room room, User? user, bool approved)
    {
        var token = NewToken(20);
        room.Invites[token] = new InviteInfo(user, approved);
        return token;
    }

    public static object ParticipantJson(Participant p) => new
    {
        id = p.Id, role = p.Role, name = p.Name, state = p.State, online = p.Online,
        title = p.User?.Title ?? "", photo = p.User?.Photo is { } ph ? Convert.ToBase64String(ph) : null,
    };
}
