using System.Diagnostics;
using PelroTec.Operator;
using PelroTec.Operator.Servis;

namespace PelroTec.Tests;

/// <summary>The agent's pipe commands through HostPipe and HostPipeClient, served by the agent
/// (PelroTec.exe --agent, AgentApp's handler).</summary>
[Collection("server")]
public class PipeTests(ServerFixture server)
{
    static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "PelroTec.exe");

    /// <summary>PelroTec.exe in the mode given, as its own process (through mono under Mono).</summary>
    internal static Process Start(string mode) => Process.Start(new ProcessStartInfo(Type.GetType("Mono.Runtime") != null ? "mono" : Exe,
        Type.GetType("Mono.Runtime") != null ? $"\"{Exe}\" {mode}" : mode) { UseShellExecute = false })!;

    [Fact]
    public async Task The_agent_answers_status_rotate_reload_pause_and_update_check()
    {
        using var kept = new KeptHostConfig();
        new HostConfig { Server = server.Url.ToString(), Name = "Boru PC", Unattended = false }.Save();
        using var agent = Start("--agent");
        try
        {
            HostStatus? s = null;
            await Ui.Until(() => (s = HostPipe.SendAsync(new HostCommand("status"), 2000).Result) is { Ready: true }, "agent not ready", 30000);
            Assert.Matches("^[0-9]{9}$", s!.ConnectId);
            Assert.Equal("Boru PC", s.Name);

            var rotated = await HostPipe.SendAsync(new HostCommand("rotate"), 10000);
            Assert.NotEqual(s.Password, rotated!.Password);

            var cfg = HostConfig.Load()!;
            cfg.Unattended = true;
            cfg.Save();
            var reloaded = await HostPipe.SendAsync(new HostCommand("reload"), 10000);
            Assert.Equal("ok", reloaded!.Result);
            Assert.True(reloaded.Unattended);

            var update = await HostPipe.SendAsync(new HostCommand("checkupdate"), 30000);
            Assert.StartsWith("error:", update!.Result);
            File.Copy(Exe, Path.Combine(ServerFixture.FilesDir, "host.exe"), true);
            Assert.Equal("uptodate", (await HostPipe.SendAsync(new HostCommand("checkupdate"), 30000))!.Result);
            // A newer build served: the agent starts its updater, with the assemblies and config it needs beside it.
            File.WriteAllBytes(Path.Combine(ServerFixture.FilesDir, "host.exe"), [.. File.ReadAllBytes(Exe), 0]);
            Assert.Equal("updating", (await HostPipe.SendAsync(new HostCommand("checkupdate"), 30000))!.Result);
            var updater = Path.Combine(HostConfig.Dir, "guncelleme");
            Assert.True(File.Exists(Path.Combine(updater, "System.Text.Json.dll")) && File.Exists(Path.Combine(updater, "TempoGuncelle.exe.config")));

            using (var second = Start("--agent"))
            {
                var exited = second.WaitForExit(20000);
                if (!exited) second.Kill();
                Assert.True(exited, "a second agent kept running beside the first");
            }

            var ui = UiThread.Shared;
            using var client = ui.Run(() => new HostPipeClient(ui.Form));
            var changed = 0;
            client.Changed += () => changed++;
            await Ui.Until(() => client.Ready && client.ConnectId == s.ConnectId && changed > 0, "client has no status");
            await client.SetPausedAsync(true);
            Assert.True(client.Paused);
            Assert.Null(client.Password);
            await client.SetPausedAsync(false);
            await Ui.Until(() => client.Ready && !client.Paused && client.Password != null, "agent did not resume");
        }
        finally
        {
            agent.Kill();
            agent.WaitForExit(5000);
            try { Directory.Delete(Path.Combine(HostConfig.Dir, "guncelleme"), true); } catch { }
        }
        Assert.Null(await HostPipe.SendAsync(new HostCommand("status"), 1000));
    }

    [Fact]
    public async Task A_second_start_shows_the_running_trays_window()
    {
        using var tray = Start("--tray");
        try
        {
            await Ui.Until(TrayApp.SignalShow, "the running tray took no signal", 30000);
            using var second = Start("--tray");
            var exited = second.WaitForExit(20000);
            if (!exited) second.Kill();
            Assert.True(exited, "a second tray kept running beside the first");
        }
        finally
        {
            tray.Kill();
            tray.WaitForExit(5000);
        }
    }
}
