// Stand-in for the PelroTec server, which is not part of this repository: its REST API (/api/*,
// /poc/*, /d/*) and room hub (/hubs/room) as the program calls them, in memory, seeded from seed.json.
//   dotnet PelroTec.Server.dll --urls http://127.0.0.1:5080 [--seed seed.json] [--files DIR]
// DIR holds what the server hands out: operator.exe and host.exe (updates), operator.msi and host.msi.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using PelroTec.Server;

var builder = WebApplication.CreateBuilder(args);
var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var seed = JsonSerializer.Deserialize<Seed>(System.IO.File.ReadAllText(seedPath), web)!;
builder.Services.AddSingleton(new State(seed, builder.Configuration["files"]));
builder.Services.AddSignalR();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var s = app.Services.GetRequiredService<State>();
var hub = app.Services.GetRequiredService<IHubContext<RoomHub>>();

app.Use(async (ctx, next) =>
{
    try { await next(ctx); }
    catch (ApiError e)
    {
        ctx.Response.StatusCode = e.Status;
        await ctx.Response.WriteAsJsonAsync(new { title = e.Code, status = e.Status, detail = e.Detail });
    }
});
app.UseWebSockets();
app.MapHub<RoomHub>("/hubs/room");

// ---- helpers ----

User Auth(HttpContext c, bool pocKeyOk = false, bool limitedOk = false)
{
    var h = c.Request.Headers.Authorization.ToString();
    lock (s.Gate)
    {
        if (h.StartsWith("Bearer ") && s.Tokens.TryGetValue(h[7..], out var u))
        {
            if (!limitedOk && s.LimitedTokens.Contains(h[7..])) throw new ApiError("2fa_required", 403);
            u.SeenAt = DateTimeOffset.Now;
            return u;
        }
        if (pocKeyOk && s.Seed.PocKey is { } key && c.Request.Headers["X-Poc-Key"] == key) return new User { FullName = "" };
    }
    throw new ApiError("unauthenticated", 401);
}

async Task<JsonElement> Body(HttpContext c)
{
    try { return (await JsonDocument.ParseAsync(c.Request.Body)).RootElement; }
    catch (JsonException) { throw new ApiError("validation_error"); }
}

static string? Str(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
static bool Bool(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
static Guid? Id(JsonElement e, string n) => Guid.TryParse(Str(e, n), out var g) ? g : null;
string OperatorUrl(HttpContext c, string invite) => $"{c.Request.Scheme}://{c.Request.Host}/operator.html#i={Uri.EscapeDataString(invite)}";
string? Served(string name) => s.UpdateDir is { } d && System.IO.File.Exists(Path.Combine(d, name)) ? Path.Combine(d, name) : null;

app.MapGet("/api/health", () => Results.Ok(new { ok = true }));

// ---- sign-in and profile ----

app.MapPost("/api/auth/login", async (HttpContext c) =>
{
    var b = await Body(c);
    lock (s.Gate)
    {
        var u = s.Seed.Users.FirstOrDefault(x => string.Equals(x.Email, Str(b, "email")?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (u == null || u.Password != Str(b, "password")) throw new ApiError("invalid_credentials", 401, "E-posta veya parola hatalı.");
        if (u.TotpSecret != null)
        {
            if (string.IsNullOrWhiteSpace(Str(b, "code"))) return Results.Ok(new { need2fa = true });
            if (!State.TotpOk(u.TotpSecret, Str(b, "code"))) throw new ApiError("invalid_code", 401, "Doğrulama kodu hatalı.");
        }
        var token = State.NewToken(32);
        s.Tokens[token] = u;
        u.SeenAt = DateTimeOffset.Now;
        var mustEnroll = s.Seed.Require2fa && u.TotpSecret == null;
        if (mustEnroll) s.LimitedTokens.Add(token);
        return Results.Ok(new { token, mustEnroll2fa = mustEnroll });
    }
});

app.MapPost("/api/auth/logout", (HttpContext c) =>
{
    Auth(c, limitedOk: true);
    lock (s.Gate) s.Tokens.Remove(c.Request.Headers.Authorization.ToString()[7..]);
    return Results.Ok(new { });
});

app.MapGet("/api/me", (HttpContext c) =>
{
    var u = Auth(c);
    return Results.Ok(new { email = u.Email, fullName = u.FullName, title = u.Title, role = u.Role, hasPhoto = u.Photo != null, firmName = s.Seed.Firm });
});

app.MapPut("/api/me", async (HttpContext c) =>
{
    var u = Auth(c); var b = await Body(c);
    if ((Str(b, "fullName")?.Trim() ?? "").Length < 2) throw new ApiError("validation_error");
    lock (s.Gate) { u.FullName = Str(b, "fullName")!.Trim(); u.Title = Str(b, "title")?.Trim() ?? ""; }
    return Results.Ok(new { });
});

app.MapGet("/api/me/photo", (HttpContext c) => Auth(c).Photo is { } p ? Results.File(p, "image/png") : Results.NotFound());
app.MapPut("/api/me/photo", async (HttpContext c) =>
{
    var u = Auth(c); var b = await Body(c);
    try { u.Photo = Convert.FromBase64String(Str(b, "png") ?? ""); }
    catch (FormatException) { throw new ApiError("validation_error"); }
    return Results.Ok(new { });
});
app.MapDelete("/api/me/photo", (HttpContext c) => { Auth(c).Photo = null; return Results.Ok(new { }); });
app.MapPut("/api/me/device", async (HttpContext c) =>
{
    var u = Auth(c); var b = await Body(c);
    lock (s.Gate) u.ConnectId = Str(b, "connectId");
    return Results.Ok(new { });
});
app.MapGet("/api/users/{id:guid}/photo", (HttpContext c, Guid id) =>
{
    Auth(c);
    return s.Seed.Users.FirstOrDefault(u => u.Id == id)?.Photo is { } p ? Results.File(p, "image/png") : Results.NotFound();
});

// ---- address book ----

app.MapGet("/api/book", (HttpContext c) =>
{
    var me = Auth(c);
    lock (s.Gate)
        return Results.Ok(new
        {
            canDeleteGroups = me.Role == "admin",
            users = s.Seed.Users.Select(u => new
            {
                id = u.Id, fullName = u.FullName, title = u.Title, email = u.Email, hasPhoto = u.Photo != null,
                online = s.UserOnline(u), isMe = u == me, connectId = u.ConnectId,
            }),
            groups = s.Groups.Select(g => new { id = g.Id, name = g.Name }),
            computers = s.Computers.Select(x => new
            {
                id = x.Id, groupId = x.GroupId, connectId = x.ConnectId, alias = x.Alias, description = x.Description,
                hasPassword = x.Password != null, online = s.DeviceOnline(x.ConnectId), updatedBy = x.UpdatedBy,
            }),
        });
});

app.MapPost("/api/book/groups", async (HttpContext c) =>
{
    Auth(c); var b = await Body(c);
    var name = Str(b, "name")?.Trim() ?? "";
    if (name.Length == 0) throw new ApiError("validation_error");
    var g = new Group { Id = Guid.NewGuid(), Name = name };
    lock (s.Gate) s.Groups.Add(g);
    return Results.Ok(new { id = g.Id });
});
app.MapPut("/api/book/groups/{id:guid}", async (HttpContext c, Guid id) =>
{
    Auth(c); var b = await Body(c);
    var name = Str(b, "name")?.Trim() ?? "";
    if (name.Length == 0) throw new ApiError("validation_error");
    lock (s.Gate) (s.Groups.FirstOrDefault(g => g.Id == id) ?? throw new ApiError("not_found", 404)).Name = name;
    return Results.Ok(new { });
});
app.MapDelete("/api/book/groups/{id:guid}", (HttpContext c, Guid id) =>
{
    if (Auth(c).Role != "admin") throw new ApiError("forbidden", 403);
    lock (s.Gate)
    {
        if (s.Groups.RemoveAll(g => g.Id == id) == 0) throw new ApiError("not_found", 404);
        foreach (var x in s.Computers.Where(x => x.GroupId == id)) x.GroupId = null;
    }
    return Results.Ok(new { });
});

void SaveComputer(Computer x, JsonElement b, User by)
{
    var connectId = new string((Str(b, "connectId") ?? "").Where(char.IsAsciiDigit).ToArray());
    if (connectId.Length != 9) throw new ApiError("validation_error");
    x.ConnectId = connectId;
    x.GroupId = Id(b, "groupId");
    x.Alias = Str(b, "alias") ?? "";
    x.Description = Str(b, "description") ?? "";
    if (Str(b, "password") is { Length: > 0 } p) x.Password = p;
    else if (Bool(b, "clearPassword")) x.Password = null;
    x.UpdatedBy = by.FullName;
}

app.MapPost("/api/book/computers", async (HttpContext c) =>
{
    var me = Auth(c); var b = await Body(c);
    var x = new Computer();
    lock (s.Gate) { SaveComputer(x, b, me); s.Computers.Add(x); }
    return Results.Ok(new { id = x.Id });
});
app.MapPut("/api/book/computers/{id:guid}", async (HttpContext c, Guid id) =>
{
    var me = Auth(c); var b = await Body(c);
    lock (s.Gate) SaveComputer(s.Computers.FirstOrDefault(x => x.Id == id) ?? throw new ApiError("not_found", 404), b, me);
    return Results.Ok(new { });
});
app.MapDelete("/api/book/computers/{id:guid}", (HttpContext c, Guid id) =>
{
    Auth(c);
    lock (s.Gate) if (s.Computers.RemoveAll(x => x.Id == id) == 0) throw new ApiError("not_found", 404);
    return Results.Ok(new { });
});
app.MapGet("/api/book/computers/{id:guid}/password", (HttpContext c, Guid id) =>
{
    Auth(c);
    lock (s.Gate) return Results.Ok(new { password = (s.Computers.FirstOrDefault(x => x.Id == id) ?? throw new ApiError("not_found", 404)).Password });
});

// ---- support requests and connections ----

int OperatorCount(Room? r) => r?.Participants.Count(p => p.Role == "operator" && p.State == "approved" && p.Online) ?? 0;

app.MapGet("/poc/requests", (HttpContext c) =>
{
    var me = Auth(c, pocKeyOk: true);
    lock (s.Gate)
        return Results.Ok(s.Requests.Where(r => !me.HiddenRequests.Contains(r.Id)).Select(r => new
        {
            id = r.Id, no = r.Seed.No, connectId = ConnectIdOf(r) ?? "", fullName = r.Seed.FullName, subject = r.Seed.Subject,
            fields = r.Seed.Fields.Select(f => new { label = f.Label, value = f.Value }), group = r.Seed.Group,
            createdAt = r.CreatedAt, status = r.Status, customerOnline = ConnectIdOf(r) is { } cid && s.DeviceOnline(cid),
            assignedTo = r.AssignedTo, operatorCount = OperatorCount(r.Room),
        }));
});

// A seed request names its computer by Connect ID, or by the name its agent registers with (host.json's "name").
string? ConnectIdOf(Request r) => r.Seed.ConnectId ?? s.Devices.FirstOrDefault(d => r.Seed.Computer != null
    && d.Room is { Ended: false, Customer: { Online: true } c } && c.Name == r.Seed.Computer)?.ConnectId;

Request RequestOf(string id) => s.Requests.FirstOrDefault(r => r.Id == id) ?? throw new ApiError("not_found", 404);

app.MapPost("/poc/requests/{id}/assign", async (HttpContext c, string id) =>
{
    Auth(c, pocKeyOk: true); var b = await Body(c);
    lock (s.Gate)
    {
        var r = RequestOf(id);
        r.AssignedTo = Str(b, "operatorName");
        r.Status = "assigned";
    }
    return Results.Ok(new { });
});

app.MapPost("/poc/requests/{id}/connect", async (HttpContext c, string id) =>
{
    var me = Auth(c, pocKeyOk: true); var b = await Body(c);
    var name = Str(b, "operatorName") ?? "";
    lock (s.Gate)
    {
        var r = RequestOf(id);
        var device = ConnectIdOf(r) is { } cid ? s.Devices.FirstOrDefault(d => d.ConnectId == cid && d.Room is { Ended: false }) : null;
        var room = device?.Room ?? (r.Room is { Ended: false } open ? open : null);
        if (room == null) { room = new Room { Request = r }; s.Rooms.Add(room); }
        r.Room = room;
        var becameOwner = r.AssignedTo == null;
        if (becameOwner) { r.AssignedTo = name; r.Status = "assigned"; }
        return Results.Ok(new { operatorUrl = OperatorUrl(c, s.Invite(room, me.Email.Length > 0 ? me : null, false)), becameOwner, assignedTo = r.AssignedTo });
    }
});

app.MapPost("/poc/requests/{id}/hide", (HttpContext c, string id) =>
{
    var me = Auth(c, pocKeyOk: true);
    lock (s.Gate) me.HiddenRequests.Add(RequestOf(id).Id);
    return Results.Ok(new { });
});

app.MapPost("/poc/connect-by-id", async (HttpContext c) =>
{
    var me = Auth(c, pocKeyOk: true); var b = await Body(c);
    var connectId = new string((Str(b, "connectId") ?? "").Where(char.IsAsciiDigit).ToArray());
    lock (s.Gate)
    {
        var device = s.Devices.FirstOrDefault(d => d.ConnectId == connectId);
        if (device?.Room is not { Ended: false } room || room.Customer?.Online != true) throw new ApiError("not_found", 404);
        if (device.LockedUntil > DateTimeOffset.Now) throw new ApiError("password_locked", 429);
        if (device.Password != Str(b, "password"))
        {
            if (Str(b, "password") == null) throw new ApiError("password_invalid", 403);
            if (++device.WrongPasswords < State.MaxWrongPasswords) throw new ApiError("password_invalid", 403);
            device.WrongPasswords = 0;
            device.LockedUntil = DateTimeOffset.Now.AddMinutes(5);
            throw new ApiError("password_locked", 429);
        }
        device.WrongPasswords = 0;
        var user = me.Email.Length > 0 ? me : null;
        if (room.Participants.Any(p => p.Role == "operator" && p.State == "approved" && p.Online && (user == null || p.User != user)))
            throw new ApiError("active_connection", 409);
        var owner = !room.Participants.Any(p => p.Role == "operator");
        return Results.Ok(new { operatorUrl = OperatorUrl(c, s.Invite(room, user, false)), becameOwner = owner, assignedTo = (string?)null });
    }
});

app.MapGet("/poc/colleague-invites", (HttpContext c) =>
{
    var me = Auth(c);
    lock (s.Gate)
    {
        s.ColleagueInvites.RemoveAll(i => i.ExpiresAt < DateTimeOffset.Now || i.Room.Ended);
        return Results.Ok(s.ColleagueInvites.Where(i => i.To == me).Select(i => new
        {
            id = i.Id, fromName = i.From.Name, fromTitle = i.From.User?.Title ?? "", customerName = i.Room.CustomerName, expiresAt = i.ExpiresAt,
        }));
    }
});

app.MapPost("/poc/colleague-invites/{id}/{answer:regex(^(accept|reject)$)}", async (HttpContext c, string id, string answer) =>
{
    var me = Auth(c);
    ColleagueInvite invite;
    string? url = null;
    lock (s.Gate)
    {
        invite = s.ColleagueInvites.FirstOrDefault(i => i.Id == id && i.To == me) ?? throw new ApiError("invite_expired", 404);
        s.ColleagueInvites.Remove(invite);
        if (invite.Room.Ended) throw new ApiError("room_closed");
        if (answer == "accept") url = OperatorUrl(c, s.Invite(invite.Room, me, true));
    }
    if (invite.From.ConnectionId is { } conn) await hub.Clients.Client(conn).SendAsync("ColleagueAnswer", me.FullName, url != null);
    return Results.Ok(url == null ? new { } : new { operatorUrl = url });
});

// ---- devices, modules, updates, setup packages ----

app.MapPost("/api/devices/enroll", async (HttpContext c) =>
{
    User? by = null;
    if (c.Request.Headers.ContainsKey("X-Deploy-Token"))
    {
        if (!s.Seed.DeployTokens.Contains(c.Request.Headers["X-Deploy-Token"].ToString())) throw new ApiError("invalid_token", 401);
    }
    else by = Auth(c, limitedOk: true);
    var b = await Body(c);
    var key = Str(b, "deviceKey") ?? "";
    if (key.Length < 16) throw new ApiError("validation_error");
    var module = s.Seed.Modules.FirstOrDefault(m => m.Code == (Str(b, "moduleCode") ?? Str(b, "module")));
    lock (s.Gate)
    {
        var device = s.Devices.FirstOrDefault(d => d.Key == key);
        if (device == null) s.Devices.Add(device = new Device { Key = key, ConnectId = s.NewConnectId() });
        device.Name = Str(b, "name")?.Trim() is { Length: > 0 } n ? n : device.Name;
        device.GroupId = Id(b, "groupId") ?? module?.GroupId ?? device.GroupId;
        var computer = s.Computers.FirstOrDefault(x => x.ConnectId == device.ConnectId);
        if (computer == null) s.Computers.Add(computer = new Computer { ConnectId = device.ConnectId });
        computer.Alias = device.Name;
        computer.GroupId = device.GroupId;
        computer.UpdatedBy = by?.FullName ?? "Dağıtım";
        return Results.Ok(new
        {
            connectId = device.ConnectId, firmName = s.Seed.Firm, groupName = s.Groups.FirstOrDefault(g => g.Id == device.GroupId)?.Name,
            name = device.Name,
        });
    }
});

app.MapGet("/api/devices/enroll/groups", (HttpContext c) =>
{
    Auth(c, limitedOk: true);
    lock (s.Gate) return Results.Ok(s.Groups.Select(g => new { id = g.Id, name = g.Name }));
});

app.MapGet("/api/public/modules/{code}", (string code) =>
    s.Seed.Modules.FirstOrDefault(m => m.Code == code) is { } m
        ? Results.Ok(new { code = m.Code, company = m.Company, host = m.Host })
        : throw new ApiError("not_found", 404));

app.MapGet("/api/system/app-update/{flavor:regex(^(operator|host)$)}", (string flavor) =>
{
    var file = Served(flavor + ".exe") ?? throw new ApiError("not_found", 404);
    using var fs = System.IO.File.OpenRead(file);
    return Results.Ok(new
    {
        sha256 = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(), size = new FileInfo(file).Length,
        modifiedAt = new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(file)), download = "/api/system/downloads/" + flavor,
    });
});
app.MapGet("/api/system/downloads/{flavor:regex(^(operator|host)$)}", (string flavor) =>
    Results.File(Served(flavor + ".exe") ?? throw new ApiError("not_found", 404), "application/octet-stream"));
app.MapGet("/d/setup/{flavor:regex(^(operator|host)$)}.msi", (string flavor) =>
    Results.File(Served(flavor + ".msi") ?? throw new ApiError("not_found", 404), "application/x-msi"));

app.Run();
