using PelroTec.Agent;
using PelroTec.Operator;

namespace PelroTec.Tests;

/// <summary>The customer's side of a support session: HostService and AgentSession against the server
/// stand-in, joined by an operator's ViewerSession as the main window joins it.</summary>
[Collection("server")]
public class HostFlowTests(ServerFixture server)
{
    /// <summary>
    /// Each host gets a fresh device key and is built on the UI thread with the shared form passed
    /// in.
    /// </summary>
    HostService NewHost(UiThread ui)
    {
        var key = HostConfig.NewKey();
        return ui.Run(() => new HostService(ui.Form, new HostOptions
        {
            Server = () => server.Url, Label = () => "Kasa PC", DeviceKey = () => key,
            Unattended = () => true, Notify = () => false,
        }));
    }

    [Fact]
    public async Task An_operator_connects_by_id_sees_the_screen_and_sends_clipboard_text()
    {
        var ui = UiThread.Shared;
        var host = NewHost(ui);
        await ui.Run(() => host.OpenAsync());
        await Ui.Until(() => host.Ready && host.ConnectId != null, "host not ready");

        using var api = server.Api(await server.SignInAsync());
        // A wrong password must fail with the code "password_invalid" before the real password is
        // tried.
        var wrong = await Assert.ThrowsAsync<PocApiException>(() => api.ConnectByIdAsync(host.ConnectId!, "Mehmet Kaya", "yanlış"));
        Assert.Equal("password_invalid", wrong.Code);
        var connect = await api.ConnectByIdAsync(host.ConnectId!, "Mehmet Kaya", host.Password);

        await using var viewer = new ViewerSession(server.Url, connect.Invite, "Mehmet Kaya", new ViewerPrefs("auto", 0));
        var frames = 0;
        viewer.FrameReady += () => Interlocked.Increment(ref frames);
        // TrySetResult keeps only the first monitor list, so later MonitorsChanged events are
        // ignored.
        var monitors = new TaskCompletionSource<IReadOnlyList<RemoteMonitor>>();
        viewer.MonitorsChanged += (list, _) => monitors.TrySetResult(list);
        await viewer.StartAsync();

        await Ui.Until(() => viewer.State == ViewerState.Connected, "viewer not connected: " + viewer.State);
        await Ui.Until(() => frames > 0 && viewer.Frame.HasFrame, "no picture of the host's screen");
        var mon = Assert.Single(await monitors.Task);
        // The picture is the full size of the host's single monitor.
        Assert.Equal((mon.Width, mon.Height), (viewer.Frame.Width, viewer.Frame.Height));
        Assert.True(host.InSession);
        Assert.Equal(["Mehmet Kaya"], host.Operators);
        Assert.True(viewer.CustomerControl);

        Assert.True(viewer.SendClipboard("kopyalanan metin"));
        await Ui.Until(() => host.ClipText == "kopyalanan metin", "clipboard text did not reach the host");

        await viewer.LeaveAsync();
        await Ui.Until(() => !host.InSession, "host still in session after the operator left");
        await ui.Run(() => host.StopAsync());
    }

    [Fact]
    public async Task Pausing_while_the_id_is_requested_keeps_incoming_connections_closed_until_resumed()
    {
        var ui = UiThread.Shared;
        var host = NewHost(ui);
        // The pause is requested while the ID request is still running, and the open is awaited
        // only after that.
        var opening = ui.Run(() => host.OpenAsync());
        await ui.Run(() => host.SetPausedAsync(true));
        await opening;
        // This gives a late ID answer time to arrive, so the check sees the settled state rather
        // than a race.
        await Task.Delay(500);
        Assert.Equal((null, false, "Gelen bağlantılar geçici olarak kapalı"), (host.ConnectId, host.Ready, host.StatusText));
        await ui.Run(() => host.SetPausedAsync(false));
        await Ui.Until(() => host.Ready && host.ConnectId != null, "host not ready after resuming");
        await ui.Run(() => host.StopAsync());
    }
}

[Collection("server")]
public class ConsentTests(ServerFixture server)
{
    /// <summary>
    /// The consent handler is set before StartAsync so that the first operator's join is put to it.
    /// Callers dispose both sessions.
    /// </summary>
    async Task<(AgentSession Host, ViewerSession Viewer)> JoinAsync(Func<ConsentRequest, Task<ConsentAnswer>> consent)
    {
        var monitor = PelroTec.InputHelper.Monitors.List()[0];
        var host = await AgentSession.CreateHostAsync(server.Url, "Depo PC", HostConfig.NewKey(), monitor, "");
        host.ConsentHandler = consent;
        await host.StartAsync();
        using var api = server.Api(await server.SignInAsync());
        var connect = await api.ConnectByIdAsync(host.ConnectId!, "Mehmet Kaya", host.Password);
        var viewer = new ViewerSession(server.Url, connect.Invite, "Mehmet Kaya", new ViewerPrefs("auto", 0));
        await viewer.StartAsync();
        return (host, viewer);
    }

    [Fact]
    public async Task A_refused_operator_is_turned_away()
    {
        ConsentRequest? asked = null;
        var (host, viewer) = await JoinAsync(r => { asked = r; return Task.FromResult(new ConsentAnswer(false, false, false)); });
        await Ui.Until(() => viewer.State == ViewerState.Ended, "viewer not ended after refusal");
        // The request names the operator and is marked trusted.
        Assert.True(asked!.Trusted);
        Assert.Equal("Mehmet Kaya", asked.Name);
        await viewer.DisposeAsync();
        await host.DisposeAsync();
    }

    [Fact]
    public async Task An_approved_operator_sends_a_file_the_host_takes()
    {
        // FileDropDir is static and stays set for later tests. A fresh folder keeps this test's
        // file apart from others.
        PeerSession.FileDropDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelrotec-host-" + Guid.NewGuid().ToString("N"))).FullName;
        var (host, viewer) = await JoinAsync(_ => Task.FromResult(new ConsentAnswer(true, true, true)));
        var received = new TaskCompletionSource<IReadOnlyList<string>>();
        host.FilesReceived += p => received.TrySetResult(p);
        await Ui.Until(() => viewer.State == ViewerState.Connected && viewer.CustomerControl == true, "no info: control " + viewer.CustomerControl);

        var file = Path.Combine(Path.GetTempPath(), "fatura-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, "fatura 42");
        viewer.SendFiles([file]);
        // Fifteen seconds is the limit, and Result is read only after the received task has
        // finished first.
        Assert.True(await Task.WhenAny(received.Task, Task.Delay(15000)) == received.Task, "no file on the host");
        Assert.Equal("fatura 42", File.ReadAllText(Assert.Single(received.Task.Result)));
        await viewer.DisposeAsync();
        await host.DisposeAsync();
    }

    [Fact]
    public async Task An_approved_operator_invites_a_colleague_who_accepts()
    {
        var (host, viewer) = await JoinAsync(_ => Task.FromResult(new ConsentAnswer(true, true, true)));
        var answered = new TaskCompletionSource<(string Name, bool Ok)>();
        viewer.ColleagueAnswered += (n, ok) => answered.TrySetResult((n, ok));
        await Ui.Until(() => viewer.State == ViewerState.Connected, "viewer not connected");

        var ayse = (await viewer.ListColleaguesAsync()).Single(c => c.Name == "Ayşe Yılmaz");
        Assert.Equal("Ayşe Yılmaz", await viewer.InviteColleagueAsync(ayse.Id));
        using var api = server.Api(await server.SignInAsync(ServerFixture.OperatorEmail, ServerFixture.OperatorPassword));
        var invite = Assert.Single(await api.ColleagueInvitesAsync());
        Assert.Equal("Mehmet Kaya", invite.FromName);
        Assert.Equal("Depo PC", invite.CustomerName);
        var joined = await api.AnswerColleagueInviteAsync(invite.Id, true);
        Assert.Equal(("Ayşe Yılmaz", true), await answered.Task);

        await using var second = new ViewerSession(server.Url, joined!, "Ayşe Yılmaz", new ViewerPrefs("auto", 0));
        await second.StartAsync();
        Assert.Equal(ViewerState.Connecting, second.State);
        await viewer.DisposeAsync();
        await host.DisposeAsync();
    }
    [Fact]
    public async Task An_approved_operator_locks_and_unlocks_the_customers_keyboard_and_mouse_and_leaving_lifts_the_lock()
    {
        var (host, viewer) = await JoinAsync(_ => Task.FromResult(new ConsentAnswer(true, true, true)));
        var locked = new List<bool>();
        // Every lock change is recorded in order, so the list shows each lock and unlock as it
        // happened.
        host.InputBlockChanged += (on, _) => locked.Add(on);
        await Ui.Until(() => viewer.State == ViewerState.Connected && viewer.CustomerControl == true, "viewer not connected");
        viewer.SendControl("{\"t\":\"block\",\"on\":true}");
        await Ui.Until(() => viewer.RemoteInputBlocked, "input not locked");
        viewer.SendControl("{\"t\":\"block\",\"on\":false}");
        await Ui.Until(() => !viewer.RemoteInputBlocked && locked.Count == 2, "input not unlocked");
        Assert.Equal([true, false], locked);
        viewer.SendControl("{\"t\":\"block\",\"on\":true}");
        await Ui.Until(() => viewer.RemoteInputBlocked, "input not locked again");
        await viewer.LeaveAsync();
        // Leaving while locked must lift the lock, and the fourth entry is that unlock.
        await Ui.Until(() => locked.Count == 4, "input still locked after the operator left");
        Assert.Equal([true, false, true, false], locked);
        await viewer.DisposeAsync();
        await host.DisposeAsync();
    }

    [Fact]
    public async Task Ending_support_for_everyone_ends_the_customer_and_the_ending_operator()
    {
        var (host, viewer) = await JoinAsync(_ => Task.FromResult(new ConsentAnswer(true, true, true)));
        string? ended = null;
        host.Ended += reason => ended = reason;
        await Ui.Until(() => viewer.State == ViewerState.Connected, "viewer not connected");
        // Ending for everyone must end the host session as well as this viewer.
        await viewer.EndRoomAsync();
        await Ui.Until(() => viewer.State == ViewerState.Ended && ended != null, "not ended: viewer " + viewer.State + ", host " + ended);
        await viewer.DisposeAsync();
        await host.DisposeAsync();
    }

    [Fact]
    public async Task Files_the_customer_copies_are_pasted_on_the_operators_side()
    {
        var paste = Path.Combine(Path.GetTempPath(), "pelrotec-paste-" + Guid.NewGuid().ToString("N"));
        // The variable names the folder where pasted files should appear on the operator's side.
        // It is set before joining and is not cleared afterwards.
        Environment.SetEnvironmentVariable("WINSTUB_PASTE", paste);
        var (host, viewer) = await JoinAsync(_ => Task.FromResult(new ConsentAnswer(true, true, true)));
        await Ui.Until(() => viewer.State == ViewerState.Connected && viewer.CustomerControl == true, "viewer not connected");
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelrotec-copy-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(dir, "rapor.txt"), "rapor 7");
        File.WriteAllText(Path.Combine(dir, "not ş.txt"), "not 8");
        host.SendFiles([Path.Combine(dir, "rapor.txt"), Path.Combine(dir, "not ş.txt")]);
        // A missing file reads as empty, so the wait keeps polling instead of throwing.
        string Read(string name) => File.Exists(Path.Combine(paste, name)) ? File.ReadAllText(Path.Combine(paste, name)) : "";
        await Ui.Until(() => Read("rapor.txt") == "rapor 7" && Read("not ş.txt") == "not 8", "files not pasted in " + paste);
        await viewer.DisposeAsync();
        await host.DisposeAsync();
    }

    [Fact]
    public async Task A_support_request_that_names_its_computer_asks_that_customer()
    {
        var host = await AgentSession.CreateHostAsync(server.Url, "Kasa PC", HostConfig.NewKey(), PelroTec.InputHelper.Monitors.List()[0], "");
        var asked = new TaskCompletionSource<ConsentRequest>();
        host.ConsentHandler = r => { asked.TrySetResult(r); return Task.FromResult(new ConsentAnswer(true, true, true)); };
        await host.StartAsync();
        using var api = server.Api(await server.SignInAsync());
        // Once the host has started, request 1001 must carry this host's ID and show the customer
        // online.
        var request = (await api.ListAsync()).Single(r => r.No == "1001");
        Assert.Equal((host.ConnectId, true), (request.ConnectId, request.CustomerOnline));

        var connect = await api.ConnectAsync(request.Id, "Mehmet Kaya");
        await using var viewer = new ViewerSession(server.Url, connect.Invite, "Mehmet Kaya", new ViewerPrefs("auto", 0));
        await viewer.StartAsync();
        // The customer must be asked for consent within fifteen seconds of a connect made from the
        // request.
        Assert.True(await Task.WhenAny(asked.Task, Task.Delay(15000)) == asked.Task, "the customer was not asked");
        await Ui.Until(() => viewer.State == ViewerState.Connected, "viewer not connected: " + viewer.State);
        await host.DisposeAsync();
    }
}

[Collection("server")]
public class SessionViewTests(ServerFixture server)
{
    [Fact]
    public async Task A_session_view_connects_shows_the_monitors_and_leaves()
    {
        var host = await AgentSession.CreateHostAsync(server.Url, "Ofis PC", HostConfig.NewKey(), PelroTec.InputHelper.Monitors.List()[0], "");
        host.ConsentHandler = _ => Task.FromResult(new ConsentAnswer(true, true, true));
        IReadOnlyList<ParticipantView> roster = [];
        host.ParticipantsChanged += list => roster = list;
        await host.StartAsync();
        using var api = server.Api(await server.SignInAsync());
        var connect = await api.ConnectByIdAsync(host.ConnectId!, "Mehmet Kaya", host.Password);

        var ui = UiThread.Shared;
        var view = ui.Run(() =>
        {
            // Adding the view to the form and reading Handle creates its window on the UI thread.
            var v = new SessionView(server.Url, connect.Invite, "Mehmet Kaya", "Ofis PC", "ID " + host.ConnectId, new ViewerPrefs("auto", 0)) { Dock = DockStyle.Fill, IsCurrent = true };
            ui.Form.Controls.Add(v);
            _ = v.Handle;
            return v;
        });
        await Ui.Until(() => view.State == ViewerState.Connected && view.StateText == "Bağlı", "session view not connected: " + view.StateText);
        await Ui.Until(() => view.Monitors.Count == 1 && view.LastStats?.Width > 0, "no monitors or picture in the view");
        Assert.Contains(roster, p => p.Role == "operator" && p.State == "approved" && p.Name == "Mehmet Kaya");

        await ui.Run(() => view.LeaveAsync());
        ui.Run(() => { ui.Form.Controls.Remove(view); view.Dispose(); return 0; });
        // Leaving and disposing the view must take the operator out of the host's roster.
        await Ui.Until(() => !roster.Any(p => p.Role == "operator"), "operator still in the room");
        await host.DisposeAsync();
    }
}
