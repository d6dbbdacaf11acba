using PelroTec.Agent;
using PelroTec.Operator;
using PelroTec.Operator.Servis;

namespace PelroTec.Tests;

/// <summary>The operator's main window, signed in from its settings as the program starts it (test.sh gives the
/// tests a settings folder of their own).</summary>
[Collection("server")]
public class MainWindowTests(ServerFixture server)
{
    static readonly UiThread Shared = UiThread.Shared;

    /// <summary>
    /// This writes the server and a fresh sign-in token into the operator settings, so the window
    /// signs in from them as it does at start. It returns once the window shows this computer's
    /// line.
    /// </summary>
    async Task<MainWindow> OpenAsync(string email, string password)
    {
        var settings = OperatorSettings.Load();
        settings.Server = server.Url.ToString();
        settings.SetToken(await server.SignInAsync(email, password));
        settings.Save();
        var w = Shared.Run(() => { var f = new MainWindow(); f.Show(); return f; });
        await Ui.Until(() => Shared.Run(() => Ui.Find<Label>(w, l => l.Text.StartsWith("Bu bilgisayar  ID")) != null), "this computer not shown");
        return w;
    }

    static void Close(MainWindow w) => Shared.Run(() => { w.Close(); w.Dispose(); return 0; });

    [Fact]
    public async Task An_installed_copy_shows_the_services_agent_as_this_computer()
    {
        using var kept = new KeptHostConfig();
        new HostConfig { Server = server.Url.ToString(), Name = "Servis PC" }.Save();
        // A state folder holding a PelroTec service entry makes this copy look installed.
        var state = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelrotec-state-" + Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(state, "services"));
        File.WriteAllText(Path.Combine(state, "services", "PelroTec"), "PelroTec.exe --service\n0\n");
        using var agent = PipeTests.Start("--agent");
        // This is set only after the agent has started, so the agent process does not inherit it.
        // It is cleared in the finally block.
        Environment.SetEnvironmentVariable("WINSTUB_STATE", state);
        try
        {
            HostStatus? s = null;
            // This polls the agent's status over the pipe for up to thirty seconds. s keeps the
            // last answer, and the label must show that answer's ID and password.
            await Ui.Until(() => (s = HostPipe.SendAsync(new HostCommand("status"), 2000).Result) is { Ready: true }, "agent not ready", 30000);
            var w = await OpenAsync(ServerFixture.OperatorEmail, ServerFixture.OperatorPassword);
            var shown = Shared.Run(() => Ui.Find<Label>(w, l => l.Text.StartsWith("Bu bilgisayar"))!.Text);
            Assert.Equal($"Bu bilgisayar  ID {UiKit.FormatId(s!.ConnectId)}   Parola {s.Password}", shown);
            Close(w);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WINSTUB_STATE", null);
            agent.Kill();
            agent.WaitForExit(5000);
        }
    }

    [Fact]
    public async Task An_answered_colleague_invite_leaves_the_list_at_once()
    {
        var host = await AgentSession.CreateHostAsync(server.Url, "Davet PC", HostConfig.NewKey(), PelroTec.InputHelper.Monitors.List()[0], "");
        host.ConsentHandler = _ => Task.FromResult(new ConsentAnswer(true, true, true));
        await host.StartAsync();
        using var api = server.Api(await server.SignInAsync());
        var connect = await api.ConnectByIdAsync(host.ConnectId!, "Mehmet Kaya", host.Password);
        await using var viewer = new ViewerSession(server.Url, connect.Invite, "Mehmet Kaya", new ViewerPrefs("auto", 0));
        await viewer.StartAsync();
        await Ui.Until(() => viewer.State == ViewerState.Connected, "viewer not connected");
        await viewer.InviteColleagueAsync((await viewer.ListColleaguesAsync()).Single(c => c.Name == "Ayşe Yılmaz").Id);

        var w = await OpenAsync(ServerFixture.OperatorEmail, ServerFixture.OperatorPassword);
        var page = Shared.Run(() => Ui.Find<TabPage>(w, p => p.Text.StartsWith("Ekip davetleri"))!);
        var list = Shared.Run(() => Ui.Find<ListView>(page, _ => true)!);
        await Ui.Until(() => Shared.Run(() => page.Text) == "Ekip davetleri (1)", "invite not listed");
        Shared.Run(() => { ((TabControl)page.Parent).SelectedTab = page; list.Items[0].Selected = true; Ui.Find<Button>(page, b => b.Text == "Reddet")!.PerformClick(); return 0; });
        // The answered invite must leave both the list and the tab title within four seconds.
        await Ui.Until(() => Shared.Run(() => page.Text == "Ekip davetleri" && list.Items.Count == 0), "answered invite still listed", 4000);
        Close(w);
        await host.DisposeAsync();
    }

    [Fact]
    public async Task Refreshing_with_an_expired_session_asks_to_sign_in_again()
    {
        var w = await OpenAsync(ServerFixture.ColleagueEmail, ServerFixture.ColleaguePassword);
        // The private poll timer is stopped so that only the refresh click meets the expired
        // session.
        Shared.Run(() => { ((System.Windows.Forms.Timer)typeof(MainWindow).GetField("_poll", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(w)!).Stop(); return 0; });
        // Signing out on the server leaves the saved token as an expired session.
        using (var api = server.Api(OperatorSettings.Load().GetToken())) await api.LogoutAsync();
        // BeginInvoke is used so the test thread is not held while handling the click brings up
        // the sign-in form.
        Shared.Form.BeginInvoke(new Action(() => Ui.Find<Button>(w, b => b.Text == "Yenile")!.PerformClick()));
        LoginForm? login = null;
        await Ui.Until(() => (login = Shared.Run(() => Application.OpenForms.OfType<LoginForm>().FirstOrDefault())) != null, "no sign-in after the refresh failed");
        Shared.Run(() => { login!.CancelButton.PerformClick(); return 0; });
        // Cancelling sign-in must close or hide the main window.
        await Ui.Until(() => Shared.Run(() => w.IsDisposed || !w.Visible), "main window open after sign-in was cancelled");
        Shared.Run(() => { w.Dispose(); return 0; });
    }

    [Fact]
    public async Task A_selected_computer_or_colleague_stays_selected_when_the_book_refreshes()
    {
        using var api = server.Api(await server.SignInAsync(ServerFixture.OperatorEmail, ServerFixture.OperatorPassword));
        // This gives the computer list an entry to select. The spaced ID is stored as "444555666",
        // which the cleanup looks up.
        await api.SaveComputerAsync(null, null, "444 555 666", null, false, "Seçili PC", "");
        var w = await OpenAsync(ServerFixture.OperatorEmail, ServerFixture.OperatorPassword);
        var refresh = typeof(MainWindow).GetMethod("RefreshBookAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        var page = Shared.Run(() => Ui.Find<TabPage>(w, p => p.Text == "Adres defteri")!);
        var tree = Shared.Run(() => { ((TabControl)page.Parent).SelectedTab = page; return Ui.Find<TreeView>(page, _ => true)!; });
        foreach (var node in new[] { "Tüm bilgisayarlar", "Ekip arkadaşları" })
        {
            // Each list is refreshed once before selecting, then again to check that the last item
            // stays selected.
            await Shared.Run(() => (Task)refresh.Invoke(w, null)!);
            var list = Shared.Run(() =>
            {
                tree.SelectedNode = tree.Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith(node));
                var l = Ui.Find<ListView>(page, l => l.Visible)!;
                l.Items[l.Items.Count - 1].Selected = true;
                return l;
            });
            var chosen = Shared.Run(() => list.SelectedItems[0].Text);
            await Shared.Run(() => (Task)refresh.Invoke(w, null)!);
            Assert.Equal(chosen, Shared.Run(() => list.SelectedItems.Count > 0 ? list.SelectedItems[0].Text : null));
        }
        Close(w);
        await api.DeleteComputerAsync((await api.BookAsync()).Computers.Single(c => c.ConnectId == "444555666").Id);
    }

    [Fact]
    public async Task Saving_a_new_title_keeps_the_photo_set_elsewhere()
    {
        OperatorSettings.DeletePhoto();
        using var api = server.Api(await server.SignInAsync(ServerFixture.OperatorEmail, ServerFixture.OperatorPassword));
        using (var bmp = new Bitmap(8, 8)) using (var ms = new MemoryStream()) { bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); await api.SetPhotoAsync(ms.ToArray()); }
        var w = await OpenAsync(ServerFixture.OperatorEmail, ServerFixture.OperatorPassword);
        var edit = typeof(MainWindow).GetMethod("EditProfileAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        // BeginInvoke is used so the profile dialog opened here does not hold Run until it closes.
        Shared.Form.BeginInvoke(new Action(() => edit.Invoke(w, null)));
        ProfileForm? dlg = null;
        await Ui.Until(() => (dlg = Shared.Run(() => Application.OpenForms.OfType<ProfileForm>().FirstOrDefault())) != null, "profile dialog not open");
        Shared.Run(() => { Ui.Find<TextBox>(dlg!, t => t.Text == "Destek Uzmanı")!.Text = "Kıdemli Destek Uzmanı"; dlg!.AcceptButton.PerformClick(); return 0; });
        await Ui.Until(() => api.MeAsync().Result.Title == "Kıdemli Destek Uzmanı", "title not saved");
        // This gives any later save time to reach the server before the photo is checked.
        await Task.Delay(500);
        Assert.NotNull(await api.PhotoAsync());
        // Restores the title so other tests find the usual one.
        await api.UpdateMeAsync("Ayşe Yılmaz", "Destek Uzmanı");
        Close(w);
    }
}

[Collection("server")]
public class SetupWizardTests(ServerFixture server)
{
    [Fact]
    public async Task The_host_packages_wizard_verifies_the_account_on_the_operator_settings_server()
    {
        using var kept = new KeptHostConfig();
        // Without host.json, the wizard starts with no host setup.
        File.Delete(Path.Combine(HostConfig.Dir, "host.json"));
        var settings = OperatorSettings.Load();
        settings.Server = server.Url.ToString();
        settings.Email = ServerFixture.OperatorEmail;
        settings.Save();
        // The module code override is process-wide, so the finally block clears its private field
        // and later tests see none.
        Product.OverrideModuleCode(ServerFixture.ModuleCode);
        var ui = UiThread.Shared;
        try
        {
            var wizard = ui.Run(() => { var w = new SetupWizard(); w.Show(); Ui.Find<Button>(w, b => b.Text == "İleri")!.PerformClick(); return w; });
            ui.Run(() =>
            {
                Ui.Find<TextBox>(wizard, t => t.UseSystemPasswordChar)!.Text = ServerFixture.OperatorPassword;
                // The six-character box is the one-time code field.
                Ui.Find<TextBox>(wizard, t => t.MaxLength == 6)!.Text = ServerFixture.Totp();
                Ui.Find<Button>(wizard, b => b.Text == "Doğrula")!.PerformClick();
                return 0;
            });
            await Ui.Until(() => ui.Run(() => Ui.Find<Label>(wizard, l => l.Text.StartsWith("✔ Doğrulandı") && l.Visible)) != null, "account not verified");
            ui.Run(() => { wizard.Close(); return 0; });
        }
        finally { typeof(Product).GetField("_moduleOverride", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.SetValue(null, null); }
    }
}
