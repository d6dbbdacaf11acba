using System.Diagnostics;
using PelroTec.Operator;
using PelroTec.Operator.Servis;

namespace PelroTec.Tests;

/// <summary>The agent's pipe commands through HostPipe and HostPipeClient, served by the agent
/// (PelroTec.exe --agent, AgentApp's handler).</summary>
[Collection("server")]
public class PipeTests(ServerFixture server)
{
    [Fact]
    public async Task The_agent_answers_status_rotate_reload_pause_and_update_check()
    {
        using var kept = new KeptHostConfig();
        new HostConfig { Server = server.Url.ToString(), Name = "Boru PC", Unattended = false }.Save();
        var exe = Path.Combine(AppContext.BaseDirectory, "PelroTec.exe");
        using var agent = Process.Start(new ProcessStartInfo(Type.GetType("Mono.Runtime") != null ? "mono" : exe,
            Type.GetType("Mono.Runtime") != null ? $"\"{exe}\" --agent" : "--agent") { UseShellExecute = false })!;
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
            File.Copy(exe, Path.Combine(ServerFixture.FilesDir, "host.exe"), true);
            Assert.Equal("uptodate", (await HostPipe.SendAsync(new HostCommand("checkupdate"), 30000))!.Result);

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
        }
        Assert.Null(await HostPipe.SendAsync(new HostCommand("status"), 1000));
    }
}
