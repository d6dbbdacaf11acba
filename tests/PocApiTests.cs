using System.Net;
using PelroTec.Agent;
using PelroTec.Operator;

namespace PelroTec.Tests;

/// <summary>The program's side of the server contract: PocApi against the server stand-in.</summary>
[Collection("server")]
public class PocApiTests(ServerFixture server)
{
    [Fact]
    public async Task Sign_in_refuses_a_wrong_password_and_asks_for_the_second_factor()
    {
        using var api = server.Api();
        var wrong = await Assert.ThrowsAsync<PocApiException>(() => api.LoginAsync(ServerFixture.OperatorEmail, "yanlış", ""));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);

        var first = await api.LoginAsync(ServerFixture.OperatorEmail, ServerFixture.OperatorPassword, "");
        Assert.True(first.Need2fa);
        var second = await api.LoginAsync(ServerFixture.OperatorEmail, ServerFixture.OperatorPassword, ServerFixture.Totp());
        Assert.False(string.IsNullOrEmpty(second.Token));

        api.Token = second.Token!;
        var me = await api.MeAsync();
        Assert.Equal("Ayşe Yılmaz", me.FullName);
        Assert.Equal("Kuzey Teknoloji", me.FirmName);
        await api.LogoutAsync();
        api.Token = second.Token!;
        var expired = await Assert.ThrowsAsync<PocApiException>(api.MeAsync);
        Assert.Equal("unauthenticated", expired.Code);
    }

    [Fact]
    public async Task Address_book_keeps_groups_computers_and_their_passwords()
    {
        using var api = server.Api(await server.SignInAsync());
        var group = await api.AddGroupAsync("Şube");
        await api.SaveComputerAsync(null, group, "111 222 333", "gizli", false, "Kasa", "ön masa");
        var (groups, computers) = await api.BookAsync();
        var pc = computers.Single(c => c.ConnectId == "111222333");
        Assert.Contains(groups, g => g.Id == group && g.Name == "Şube");
        Assert.True(pc.HasPassword);
        Assert.Equal(group, pc.GroupId);
        Assert.Equal("gizli", await api.ComputerPasswordAsync(pc.Id));
        Assert.False(api.CanDeleteGroups);
        var refused = await Assert.ThrowsAsync<PocApiException>(() => api.DeleteGroupAsync(group));
        Assert.Equal("forbidden", refused.Code);

        await api.SaveComputerAsync(pc.Id, null, pc.ConnectId, null, true, "Kasa 2", "");
        Assert.Null(await api.ComputerPasswordAsync(pc.Id));
        await api.DeleteComputerAsync(pc.Id);
        Assert.DoesNotContain((await api.BookAsync()).Computers, c => c.Id == pc.Id);
    }

    [Fact]
    public async Task Connect_by_id_checks_the_password_and_locks_after_repeated_mistakes()
    {
        using var api = server.Api(await server.SignInAsync());
        await using var hub = new HubClient();
        await hub.ConnectAsync(new Uri(server.Url, "/hubs/room"), CancellationToken.None);
        var host = await hub.InvokeAsync("RegisterHost", Guid.NewGuid().ToString("N"), "Test PC", null);
        var id = host.GetProperty("connectId").GetString()!;
        var password = host.GetProperty("password").GetString();

        Assert.Equal("not_found", (await Assert.ThrowsAsync<PocApiException>(() => api.ConnectByIdAsync("999999999", "Mehmet", "x"))).Code);
        var ok = await api.ConnectByIdAsync(id, "Mehmet", password);
        Assert.False(string.IsNullOrEmpty(ok.Invite));
        for (var i = 1; i < 5; i++)
            Assert.Equal("password_invalid", (await Assert.ThrowsAsync<PocApiException>(() => api.ConnectByIdAsync(id, "Mehmet", "yanlış"))).Code);
        Assert.Equal("password_locked", (await Assert.ThrowsAsync<PocApiException>(() => api.ConnectByIdAsync(id, "Mehmet", "yanlış"))).Code);
        Assert.Equal("password_locked", (await Assert.ThrowsAsync<PocApiException>(() => api.ConnectByIdAsync(id, "Mehmet", password))).Code);
    }

    [Fact]
    public async Task Requests_are_listed_assigned_and_connected()
    {
        using var api = server.Api(await server.SignInAsync());
        var request = (await api.ListAsync()).First(r => r.No == "1002");
        Assert.True(request.Waiting);
        var first = await api.ConnectAsync(request.Id, "Mehmet Kaya");
        Assert.True(first.BecameOwner);
        var again = (await api.ListAsync()).First(r => r.Id == request.Id);
        Assert.Equal("Mehmet Kaya", again.AssignedTo);
        Assert.False(again.Waiting);
        await api.HideAsync(request.Id);
        Assert.DoesNotContain(await api.ListAsync(), r => r.Id == request.Id);
    }

    [Fact]
    public async Task Enrollment_gives_a_device_one_connect_id()
    {
        using var api = server.Api(await server.SignInAsync());
        var key = HostConfig.NewKey();
        var group = (await api.EnrollGroupsAsync()).First();
        var first = await api.EnrollAsync(key, "Depo PC", group.Id, ServerFixture.ModuleCode);
        var again = await api.EnrollAsync(key, "Depo PC", group.Id, ServerFixture.ModuleCode);
        Assert.Matches("^[0-9]{9}$", first.ConnectId);
        Assert.Equal(first.ConnectId, again.ConnectId);
        Assert.Equal(group.Name, first.GroupName);
        Assert.Contains((await api.BookAsync()).Computers, c => c.ConnectId == first.ConnectId);
    }

    [Fact]
    public async Task Profile_photo_and_this_computer_reach_colleagues()
    {
        using var me = server.Api(await server.SignInAsync());
        await me.UpdateMeAsync("Mehmet Kaya", "Saha Teknisyeni");
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        await me.SetPhotoAsync(png);
        await me.SetMyDeviceAsync("555666777");
        var profile = await me.MeAsync();
        Assert.Equal("Saha Teknisyeni", profile.Title);
        Assert.True(profile.HasPhoto);
        Assert.Equal(png, await me.PhotoAsync());
        Assert.Equal("validation_error", (await Assert.ThrowsAsync<PocApiException>(() => me.UpdateMeAsync(" ", ""))).Code);

        using var colleague = server.Api(await server.SignInAsync(ServerFixture.OperatorEmail, ServerFixture.OperatorPassword));
        var users = new List<UserItem>();
        await colleague.BookAsync(users);
        var mehmet = users.Single(u => u.FullName == "Mehmet Kaya");
        Assert.Equal("555666777", mehmet.ConnectId);
        Assert.True(mehmet.Online);
        Assert.Equal(png, await colleague.UserPhotoAsync(mehmet.Id));
        await me.SetPhotoAsync(null);
        Assert.Null(await colleague.UserPhotoAsync(mehmet.Id));
    }

    [Fact]
    public async Task An_operator_update_is_taken_only_when_its_hash_matches_the_server()
    {
        var served = Path.Combine(ServerFixture.FilesDir, "operator.exe");
        File.WriteAllText(served, "yeni sürüm " + Guid.NewGuid());
        var token = await server.SignInAsync();
        var latest = await PelroTec.Operator.Servis.AppUpdate.CheckAsync(server.Url);
        Assert.NotNull(latest);
        var file = await PelroTec.Operator.Servis.AppUpdate.DownloadAsync(server.Url, token, latest!, new Progress<int>());
        Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(file));

        File.WriteAllText(served, "başka bir dosya");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PelroTec.Operator.Servis.AppUpdate.DownloadAsync(server.Url, token, latest!, new Progress<int>()));
        Assert.Contains("doğrulanamadı", refused.Message);
        Assert.False(File.Exists(file));
    }
}
