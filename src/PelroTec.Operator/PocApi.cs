/*
 * Sends JSON requests to a configured server and turns the JSON replies into records, or into a
 * PocApiException that carries a server-supplied code. Most calls pass through SendAsync, which
 * needs Server and either Token or Key, and uses the token first. LoginAsync, the photo reads and
 * PublicModuleAsync build their own requests. LoginAsync only returns the token, so the caller
 * must store it in Token before token-based calls can use it. BookAsync refreshes the shared
 * CanDeleteGroups flag, and Describe turns any exception into a Turkish message for the user.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelroTec.Operator;

/// <summary>PelroTec.Poc sunucu REST API'si için ince istemci.
/// İki kullanım: (1) Anahtarlı noktalar — yönetici anahtarı (/poc/*); (2) Uygulama uç noktaları —
/// <see cref="LoginAsync"/> ile alınan Bearer token. Token varken her istek onu kullanır.</summary>
internal sealed class PocApi : IDisposable
{
    /// <summary>
    /// Every request goes through this one client, and it is released by Dispose. Its 15-second
    /// limit surfaces as TaskCanceledException, which LoginAsync and SendAsync report as a
    /// server_unreachable code.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public Uri? Server { get; set; }
    /// <summary>
    /// SendAsync sends this key in an X-Poc-Key header only while Token is empty.
    /// </summary>
    public string Key { get; set; } = "";
    public string Token { get; set; } = "";
    public bool LoggedIn => Token.Length > 0;

    /// <summary>Sunucu adresi metninden Uri üretir; yalnızca http/https kabul edilir, geçersizse null.
    /// Hem Giriş ekranı önizlemesi hem istemci ortak kullanır.</summary>
    public static Uri? ParseServer(string text)
    {
        // Surrounding spaces and every trailing slash are removed, so " srv:8443// " becomes
        // "srv:8443".
        var t = text.Trim().TrimEnd('/');
        if (t.Length == 0) return null;
        if (!t.Contains("://")) t = "https://" + t;    // eski Ayarlar kaydındaki ek olmadan biçimler için
        return Uri.TryCreate(t, UriKind.Absolute, out var u) && (u.Scheme is "http" or "https") ? u : null;
    }

    /// <summary>Bekleyen bağlantı talepleri (sunucu dizi ya da items alanı döner).</summary>
    public async Task<List<RequestItem>> ListAsync(CancellationToken ct = default)
    {
        // A failed response never reaches the parsing below, because SendAsync throws first.
        using var doc = await SendAsync(HttpMethod.Get, "/poc/requests", null, ct);
        var r = doc.RootElement;
        // The reply can be a bare array or an object with an items property. In any other case the
        // root is kept as is, and EnumerateArray then throws InvalidOperationException unless that
        // root is an array.
        var arr = r.ValueKind == JsonValueKind.Array ? r
                : r.TryGetProperty("items", out var it) ? it
                : r;
        var list = new List<RequestItem>();
        foreach (var q in arr.EnumerateArray())
        {
            var fields = new List<KeyValuePair<string, string>>();
            // Fields are read only when they form an array. A missing label or value becomes an
            // empty string.
            if (q.TryGetProperty("fields", out var f) && f.ValueKind == JsonValueKind.Array)
                foreach (var x in f.EnumerateArray())
                    fields.Add(new(S(x, "label"), S(x, "value")));
            // Missing values get defaults. An empty group becomes "DESTEK TALEPLERİ", and a
            // missing or unparseable createdAt becomes the current time. customerOnline counts
            // only when it is JSON true, assignedTo stays null unless it is a string, and
            // operatorCount is 0 unless it is a number.
            list.Add(new RequestItem(
                S(q, "id"), S(q, "no"), S(q, "connectId"), S(q, "fullName"), S(q, "subject"), fields,
                S(q, "group") is { Length: > 0 } g ? g : "DESTEK TALEPLERİ",
                q.TryGetProperty("createdAt", out var c) && c.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(c.GetString(), out var ct2) ? ct2 : DateTimeOffset.Now,
                S(q, "status"),
                q.TryGetProperty("customerOnline", out var co) && co.ValueKind == JsonValueKind.True,
                q.TryGetProperty("assignedTo", out var a) && a.ValueKind == JsonValueKind.String
                    ? a.GetString() : null,
                q.TryGetProperty("operatorCount", out var oc) && oc.ValueKind == JsonValueKind.Number
                    ? oc.GetInt32() : 0));
        }
        return list;
    }

    public async Task AssignAsync(string id, string operatorName)
    {
        // The reply body is disposed without being read; only the error path of SendAsync matters
        // here.
        using var _ = await SendAsync(HttpMethod.Post, $"/poc/requests/{Uri.EscapeDataString(id)}/assign",
            new { operatorName });
    }

    public async Task<ConnectResult> ConnectAsync(string id, string operatorName)
    {
        using var doc = await SendAsync(HttpMethod.Post, $"/poc/requests/{Uri.EscapeDataString(id)}/connect",
            new { operatorName });
        // ReadConnect throws no_invite when the reply's operatorUrl has no i parameter.
        return ReadConnect(doc);
    }

    /// <summary>Kalıcı Bağlantı ID ile bağlanma. Sunucu not_found, invite_expired, active_connection
    /// ya da password_invalid kodlarıyla reddedebilir.</summary>
    public async Task<ConnectResult> ConnectByIdAsync(string connectId, string operatorName, string? password = null)
    {
        // A null password is still sent, as a JSON null.
        using var doc = await SendAsync(HttpMethod.Post, "/poc/connect-by-id",
            new { connectId, operatorName, password });
        return ReadConnect(doc);
    }

    /// <summary>Token ile giriş: Need2fa geldiyse aynı e-posta+parolayla ikinci kez, bu sefer code ile
    /// çağrılır. MustEnroll2fa: sunucu bu hesap için 2FA kurulumunu zorunlu kılıyor.</summary>
    public sealed record LoginResult(bool Need2fa, string? Token, bool MustEnroll2fa);

    /// <summary>
    /// This call skips SendAsync, so it works before any Key or Token is set. It never assigns
    /// Token itself.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password, string code)
    {
        if (Server is null) throw new PocApiException("no_server");
        // No Authorization or key header is attached, even when a token already exists.
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(Server, "/api/auth/login"))
        {
            Content = JsonContent.Create(new { email, password, code, clientType = "app" })
        };
        HttpResponseMessage res;
        // No cancellation token is passed, so only the client's 15-second limit can abort the
        // call.
        try { res = await _http.SendAsync(req); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        { throw new PocApiException("server_unreachable: " + e.Message); }
        using (res)
        {
            var body = await res.Content.ReadAsStringAsync();
            // JSON olmayan hata sayfası (ağ geçidi, vekil sunucu): durum koduyla API hatası.
            if (!res.IsSuccessStatusCode && TryTitle(body) is null && TryDetail(body) is null)
                throw new PocApiException(((int)res.StatusCode).ToString(), res.StatusCode);
            // An empty body is parsed as an empty object. A successful body that is not JSON makes
            // Parse throw JsonException.
            using var doc = JsonDocument.Parse(body.Length == 0 ? "{}" : body);
            var r = doc.RootElement;
            if (!res.IsSuccessStatusCode)
            {
                var detail = S(r, "detail");
                // The detail text becomes the exception code, with title as the fallback. Detail
                // stays unset, so Describe shows this text through its last PocApiException case.
                throw new PocApiException(detail.Length > 0 ? detail : S(r, "title"), res.StatusCode);
            }
            // When need2fa is true, no token is returned and the caller repeats the login with a
            // code. Otherwise a missing token property yields an empty string.
            return r.TryGetProperty("need2fa", out var n) && n.ValueKind == JsonValueKind.True
                ? new LoginResult(true, null, false)
                : new LoginResult(false, S(r, "token"),
                    r.TryGetProperty("mustEnroll2fa", out var m) && m.ValueKind == JsonValueKind.True);
        }
    }

    /// <summary>Oturumu sunucuda kapatır.
    /// Ağ hatası yutulur: kullanıcı yine de yerelde çıkış yapmış olur.</summary>
    public async Task LogoutAsync()
    {
        // The call uses the current token, and every exception is swallowed. Token is cleared
        // afterwards either way. If Key is set, later SendAsync calls fall back to the key header.
        try { using var _ = await SendAsync(HttpMethod.Post, "/api/auth/logout", new { }); }
        catch { /* best-effort; token zaten istemcide temizlenir */ }
        Token = "";
    }

    public sealed record Me(string Email, string FullName, string Title, string Role, bool HasPhoto, string FirmName);

    public async Task<Me> MeAsync()
    {
        using var doc = await SendAsync(HttpMethod.Get, "/api/me");
        var r = doc.RootElement;
        // Missing text fields come back as empty strings. hasPhoto counts only when it is JSON
        // true.
        return new Me(S(r, "email"), S(r, "fullName"), S(r, "title"), S(r, "role"),
            r.TryGetProperty("hasPhoto", out var hp) && hp.ValueKind == JsonValueKind.True, S(r, "firmName"));
    }

    public async Task UpdateMeAsync(string fullName, string title)
    {
        // Both values are sent as given, including null, and the reply is discarded.
        using var _ = await SendAsync(HttpMethod.Put, "/api/me", new { fullName, title });
    }

    /// <summary>Profil fotoğrafı. Fotoğrafı yoksa ya da ağ hatasında
    /// null — çağıran hesap harfine düşer.</summary>
    public async Task<byte[]?> PhotoAsync()
    {
        // Without a server or a token, no request is made. The key is never used for photos.
        if (Server is null || Token.Length == 0) return null;
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(Server, "/api/me/photo"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        try
        {
            using var res = await _http.SendAsync(req);
            // A non-success status yields null. Any exception, including a timeout, is swallowed
            // by the catch below.
            return res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    /// <summary>png null: fotoğrafı sil.</summary>
    public async Task SetPhotoAsync(byte[]? png)
    {
        // A null image sends DELETE. Any other image is sent in a PUT as base64 text.
        if (png is null) { using var _a = await SendAsync(HttpMethod.Delete, "/api/me/photo"); return; }
        using var _ = await SendAsync(HttpMethod.Put, "/api/me/photo",
            new { png = Convert.ToBase64String(png) });
    }

    /// <summary>Talep kitabı: gruplar + kayıtlı bilgisayarlar.
    /// <see cref="CanDeleteGroups"/> da bu yanıttan güncellenir.</summary>
    public async Task<(List<BookGroup> Groups, List<ComputerItem> Computers)> BookAsync()
        => await BookAsync((List<UserItem>?)null);

    /// <summary>users doluysa ve sunucu users alanını döndürdüyse liste personel ve çevrimiçi durumuyla
    /// yeniden doldurulur.</summary>
    public async Task<(List<BookGroup> Groups, List<ComputerItem> Computers)> BookAsync(List<UserItem>? users)
    {
        // The parameterless overload passes null here, which leaves any user list untouched.
        using var doc = await SendAsync(HttpMethod.Get, "/api/book");
        var r = doc.RootElement;
        // The flag is overwritten on every successful call and is false when the property is
        // absent or not true.
        CanDeleteGroups = r.TryGetProperty("canDeleteGroups", out var cdg) && cdg.ValueKind == JsonValueKind.True;
        // The given list is cleared and refilled only when the reply has a users array. Otherwise
        // it keeps its old contents. Each user must have a GUID id, or GetGuid/GetProperty throws.
        if (users is not null && r.TryGetProperty("users", out var us) && us.ValueKind == JsonValueKind.Array)
        {
            users.Clear();
            foreach (var u in us.EnumerateArray())
                users.Add(new UserItem(
                    u.GetProperty("id").GetGuid(), S(u, "fullName"), S(u, "title"), S(u, "email"),
                    u.TryGetProperty("hasPhoto", out var hphv) && hphv.ValueKind == JsonValueKind.True,
                    u.TryGetProperty("online", out var ov) && ov.ValueKind == JsonValueKind.True,
                    u.TryGetProperty("isMe", out var im) && im.ValueKind == JsonValueKind.True,
                    u.TryGetProperty("connectId", out var ucid) && ucid.ValueKind == JsonValueKind.String
                        ? ucid.GetString() : null));
        }
        var groups = new List<BookGroup>(); var comps = new List<ComputerItem>();
        // Both groups and computers are required. GetProperty throws KeyNotFoundException when
        // either is absent.
        foreach (var g in r.GetProperty("groups").EnumerateArray())
            groups.Add(new BookGroup(g.GetProperty("id").GetGuid(), S(g, "name")));
        foreach (var c in r.GetProperty("computers").EnumerateArray())
            comps.Add(new ComputerItem(
                c.GetProperty("id").GetGuid(),
                c.TryGetProperty("groupId", out var gi) && gi.ValueKind == JsonValueKind.String
                    ? gi.GetGuid() : null,
                S(c, "connectId"), S(c, "alias"), S(c, "description"),
                c.TryGetProperty("hasPassword", out var hp) && hp.ValueKind == JsonValueKind.True,
                c.TryGetProperty("online", out var on) && on.ValueKind == JsonValueKind.True,
                c.TryGetProperty("updatedBy", out var ub) && ub.ValueKind == JsonValueKind.String
                    ? ub.GetString() : null));
        return (groups, comps);
    }

    public sealed record Enrolled(string ConnectId, string FirmName, string? GroupName, string Name);

    /// <summary>Cihaz kaydı: cihaz anahtarıyla /api/devices/enroll çağrılır; Bağlantı ID, firma,
    /// grup ve cihaz adı döner.</summary>
    public async Task<Enrolled> EnrollAsync(string deviceKey, string name, Guid? groupId,
        string moduleCode, string kind = "host")
    {
        // A null groupId is sent as JSON null, and kind defaults to host.
        using var doc = await SendAsync(HttpMethod.Post, "/api/devices/enroll",
            new { deviceKey, name, groupId, moduleCode, kind });
        var r = doc.RootElement;
        return new Enrolled(S(r, "connectId"), S(r, "firmName"),
            r.TryGetProperty("groupName", out var gn) && gn.ValueKind == JsonValueKind.String
                ? gn.GetString() : null, S(r, "name"));
    }

    /// <summary>Enroll sihirbazı gruplar adımı: kayıt için seçilebilecek gruplar.</summary>
    public async Task<List<BookGroup>> EnrollGroupsAsync()
    {
        using var doc = await SendAsync(HttpMethod.Get, "/api/devices/enroll/groups");
        // The reply root must be an array of objects with GUID ids.
        return doc.RootElement.EnumerateArray()
            .Select(g => new BookGroup(g.GetProperty("id").GetGuid(), S(g, "name"))).ToList();
    }

    /// <summary>Herkese açık modül bilgisi. Ağ ya da sunucu hatasında hata fırlatmak yerine null döner;
    /// istemci yerel metniyle devam edebilir.</summary>
    public async Task<JsonElement?> PublicModuleAsync(string code)
    {
        // The request below carries neither token nor key. It fails soft: missing server,
        // non-success status, network errors and bad JSON all give null.
        if (Server is null) return null;
        try
        {
            using var res = await _http.GetAsync(new Uri(Server, $"/api/public/modules/{Uri.EscapeDataString(code)}"));
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            // The element is cloned because the document is disposed when this scope ends, and a
            // non-cloned element would become unusable.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>Bu bilgisayarın Bağlantı ID'sini oturumdaki hesabın cihazı olarak kaydeder.</summary>
    public async Task SetMyDeviceAsync(string connectId)
    {
        using var _ = await SendAsync(HttpMethod.Put, "/api/me/device", new { connectId });
    }

    /// <summary>Başka bir kullanıcının profil fotoğrafı; yoksa ya da ağ hatasında null.</summary>
    public async Task<byte[]?> UserPhotoAsync(Guid id)
    {
        // This mirrors PhotoAsync, except the request is built inside the try, so a failure while
        // building it also yields null.
        if (Server is null || Token.Length == 0) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(Server, $"/api/users/{id}/photo"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            using var res = await _http.SendAsync(req);
            return res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    public async Task<Guid> AddGroupAsync(string name)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/api/book/groups", new { name });
        // The new group's id comes from the reply and must be a GUID.
        return doc.RootElement.GetProperty("id").GetGuid();
    }

    public async Task RenameGroupAsync(Guid id, string name)
    {
        using var _ = await SendAsync(HttpMethod.Put, $"/api/book/groups/{id}", new { name });
    }

    /// <summary>Grup silme yetkisi (son /api/book yanıtı; varsayılan false) — grup silme düğmesi
    /// buna göre açılır/gizlenir (gerçek yetki yine sunucuda).</summary>
    public bool CanDeleteGroups { get; private set; }

    public async Task DeleteGroupAsync(Guid id)
    {
        using var _ = await SendAsync(HttpMethod.Delete, $"/api/book/groups/{id}");
    }

    /// <summary>id null → ekle, değilse güncelle. password: parola girilmediyse null —
    /// mevcut parola değiştirilmez. clearPassword: parolayı sil.</summary>
    public async Task SaveComputerAsync(Guid? id, Guid? groupId, string connectId, string? password,
        bool clearPassword, string? alias, string? description)
    {
        // One body serves both add and update; the id only chooses POST to the collection or PUT
        // to the item.
        var body = new { groupId, connectId, password, clearPassword, alias, description };
        using var _ = id is null
            ? await SendAsync(HttpMethod.Post, "/api/book/computers", body)
            : await SendAsync(HttpMethod.Put, $"/api/book/computers/{id}", body);
    }

    public async Task DeleteComputerAsync(Guid id)
    {
        using var _ = await SendAsync(HttpMethod.Delete, $"/api/book/computers/{id}");
    }

    /// <summary>Kayıtlı parolayı okur; yoksa null.</summary>
    public async Task<string?> ComputerPasswordAsync(Guid id)
    {
        using var doc = await SendAsync(HttpMethod.Get, $"/api/book/computers/{id}/password");
        // A password that is absent or not a string gives null.
        return doc.RootElement.TryGetProperty("password", out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
    }

    /// <summary>Talebi listeden gizler.</summary>
    public async Task HideAsync(string id)
    {
        using var _ = await SendAsync(HttpMethod.Post, $"/poc/requests/{Uri.EscapeDataString(id)}/hide",
            new { });
    }

    public sealed record ColleagueInviteItem(string Id, string FromName, string FromTitle, string CustomerName,
        DateTimeOffset ExpiresAt);

    /// <summary>Bekleyen meslektaş davetleri; oturum yoksa boş liste.</summary>
    public async Task<List<ColleagueInviteItem>> ColleagueInvitesAsync()
    {
        var list = new List<ColleagueInviteItem>();
        // When there is no token, no request is made, even if Key is set.
        if (!LoggedIn) return list;
        using var doc = await SendAsync(HttpMethod.Get, "/poc/colleague-invites");
        // A reply that is not an array is treated as no invitations.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var q in doc.RootElement.EnumerateArray())
            list.Add(new ColleagueInviteItem(
                S(q, "id"), S(q, "fromName"), S(q, "fromTitle"), S(q, "customerName"),
                q.TryGetProperty("expiresAt", out var e) && e.TryGetDateTimeOffset(out var d)
                    ? d : DateTimeOffset.Now.AddMinutes(2)));
        return list;
    }

    /// <summary>Davete cevap (kabul/ret). Kabulde davet bağlantısı döner; retde null.</summary>
    public async Task<string?> AnswerColleagueInviteAsync(string id, bool accept)
    {
        // Accepting requires an invite token in operatorUrl, or no_invite is thrown. Rejecting
        // returns null without reading the reply.
        using var doc = await SendAsync(HttpMethod.Post, $"/poc/colleague-invites/{Uri.EscapeDataString(id)}/{(accept ? "accept" : "reject")}", new { });
        return accept
            ? InviteFromUrl(S(doc.RootElement, "operatorUrl")) ?? throw new PocApiException("no_invite")
            : null;
    }

    private static ConnectResult ReadConnect(JsonDocument doc)
    {
        // The invite token is mandatory. assignedTo and becameOwner fall back to null and false.
        var inviteUrl = InviteFromUrl(S(doc.RootElement, "operatorUrl"))
            ?? throw new PocApiException("no_invite");
        var assignedTo = doc.RootElement.TryGetProperty("assignedTo", out var a) && a.ValueKind == JsonValueKind.String
            ? a.GetString() : null;
        var becameOwner = doc.RootElement.TryGetProperty("becameOwner", out var bo) && bo.ValueKind == JsonValueKind.True;
        return new ConnectResult(inviteUrl, becameOwner, assignedTo);
    }

    /// <summary>Token varsa Authorization: Bearer, yoksa X-Poc-Key — aynı yol, aynı çağrı.</summary>
    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body = null,
        CancellationToken ct = default)
    {
        // These checks come before any I/O, so a missing server or missing credentials never
        // reaches the network.
        if (Server is null) throw new PocApiException("no_server");
        if (Key.Length == 0 && Token.Length == 0) throw new PocApiException("unauthenticated");
        using var req = new HttpRequestMessage(method, new Uri(Server, path));
        // The token wins whenever it is non-empty; the key header is the fallback.
        if (Token.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        else req.Headers.Add("X-Poc-Key", Key);
        if (body is not null) req.Content = JsonContent.Create(body);

        HttpResponseMessage res;
        try
        {
            // Caller cancellation through ct also raises TaskCanceledException, so it too is
            // reported as server_unreachable.
            res = await _http.SendAsync(req, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new PocApiException("server_unreachable: " + e.Message);
        }
        using (res)
        {
            var text = await res.Content.ReadAsStringAsync(ct);
            // The code is the JSON title if there is one. Otherwise a 401 gives unauthenticated
            // and any other status gives its number, for example "404". Detail carries the detail
            // field, which Describe shows in preference to the code.
            if (!res.IsSuccessStatusCode)
                throw new PocApiException(
                    TryTitle(text) ?? (res.StatusCode == HttpStatusCode.Unauthorized ? "unauthenticated" : ((int)res.StatusCode).ToString()),
                    res.StatusCode) { Detail = TryDetail(text) };
            // An empty success body becomes an empty object, so callers using TryGetProperty get
            // their defaults while GetProperty throws.
            return JsonDocument.Parse(text.Length == 0 ? "{}" : text);
        }
    }

    /// <summary>Operatör URL'inin # sonrasındaki i parametresi (davet); yoksa null.</summary>
    private static string? InviteFromUrl(string url)
    {
        // Only the fragment is searched. For a URL ending in #x=1&i=ab%2Fc, the loop skips x=1 and
        // returns ab/c. Text with no # gives null.
        var h = url.IndexOf('#');
        if (h < 0) return null;
        foreach (var kv in url[(h + 1)..].Split('&'))
        {
            var eq = kv.IndexOf('=');
            // The key must be exactly i (case-sensitive), and the first such pair wins. A pair
            // like =v, with an empty key, is skipped.
            if (eq > 0 && kv[..eq] == "i")
                return Uri.UnescapeDataString(kv[(eq + 1)..]);
        }
        return null;
    }

    /// <summary>ProblemDetails "detail" alanı (kullanıcıya gösterilmeye elverişli açıklama; yoksa null).</summary>
    private static string? TryDetail(string body)
    {
        try
        {
            // Anything that fails, such as text that is not JSON or a root that is not an object,
            // ends in the catch and yields null.
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString() : null;
        }
        catch { return null; }
    }

    private static string? TryTitle(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The value kind is not checked here. A non-string title makes GetString throw, which
            // the catch turns into null, and a JSON null title also gives null.
            return doc.RootElement.TryGetProperty("title", out var t) ? t.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns an empty string, never null, when the property is missing or not a string, so
    /// callers can test Length instead of null.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>Hata kodunu kullanıcıya gösterilecek cümleye çevirir. Bilinmeyen kod ham metin olarak geçer.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        PocApiException { Detail: { } d } => d,
        PocApiException { Code: "unauthenticated" } => "Oturumunuz kapalı; yeniden giriş yapın.",
        PocApiException { Code: "login_required" } => "Firma ayarı gereği hesabınızla giriş yapmanız gerekiyor.",
        PocApiException { Code: "no_server" } => "Sunucu adresi geçersiz. Ayarlar'dan kontrol edin.",
        PocApiException { Code: "not_found" } => "Bu Bağlantı ID ile açık bir oturum bulunamadı.",
        PocApiException { Code: "room_closed" } => "Müşteri oturumu kapanmış.",
        PocApiException { Code: "invite_expired" } => "Davetin süresi dolmuş.",
        PocApiException { Code: "active_connection" } => "Bu kayıtta aktif bir bağlantı var.",
        PocApiException { Code: "password_invalid" } => "Parola hatalı.",
        PocApiException { Code: "password_locked" } => "Çok fazla hatalı parola denemesi; bu ID 5 dakika kilitlendi.",
        PocApiException { Code: "validation_error" } => "Bilgiler geçersiz (adınızı Ayarlar'dan girin).",
        PocApiException { Code: var c } when c.StartsWith("server_unreachable", StringComparison.Ordinal)
            => "Sunucuya ulaşılamadı.",
        PocApiException { Code: var c } => c,
        _ => ex.Message
    };

    /// <summary>
    /// Disposing releases the shared client, after which every network method on this instance
    /// fails.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
