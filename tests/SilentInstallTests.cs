using System.Diagnostics;
using Microsoft.Win32;
using PelroTec.Operator;

namespace PelroTec.Tests;

/// <summary>--install-silent and --uninstall-silent as a deployment tool runs them: the program's own
/// file, copied under the host package's name, against the server stand-in.</summary>
[Collection("server")]
public class SilentInstallTests(ServerFixture server)
{
    static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

    static int Run(string dir, string state, params string[] args)
    {
        var exe = Path.Combine(dir, "ObreLin.exe");
        var psi = new ProcessStartInfo(Mono ? "mono" : exe, (Mono ? $"\"{exe}\" " : "") + string.Join(" ", args)) { UseShellExecute = false };
        psi.EnvironmentVariables["WINSTUB_STATE"] = state;
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(60000), "did not end");
        return p.ExitCode;
    }

    static string CopyProgram()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PelroTec-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory))
        {
            var name = Path.GetFileName(f);
            if (name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) || name.StartsWith("PelroTec.Tests")) continue;
            File.Copy(f, Path.Combine(dir, name.Replace("PelroTec.exe", "ObreLin.exe")));
        }
        return dir;
    }

    [Fact]
    public async Task A_deploy_token_enrolls_installs_and_uninstall_removes_it()
    {
        using var kept = new KeptHostConfig();
        var dir = CopyProgram();
        var state = Path.Combine(dir, "state");
        var logged = File.Exists(Log.FilePath) ? File.ReadLines(Log.FilePath).Count() : 0;
        int? tray = null;
        try
        {
            Assert.Equal(Mono ? 1603 & 0xFF : 1603, Run(dir, state, "--install-silent", "TOKEN=yanlis-kod", $"SERVER={server.Url}", "FLAVOR=host"));
            Assert.Contains(File.ReadLines(Log.FilePath), l => l.Contains("MSI: hesaba eklenemedi (401)"));

            Assert.Equal(0, Run(dir, state, "--install-silent", $"TOKEN={ServerFixture.DeployToken}", $"SERVER={server.Url}",
                $"MODULE={ServerFixture.ModuleCode}", "FLAVOR=host"));
            // The service starts the agent, and the tray in the session once.
            await Ui.Until(() => (tray = File.ReadLines(Log.FilePath).Skip(logged)
                .Select(l => System.Text.RegularExpressions.Regex.Match(l, @"tepsi oturum \d+ içinde başlatıldı \(süreç (\d+)\)"))
                .Where(m => m.Success).Select(m => (int?)int.Parse(m.Groups[1].Value)).FirstOrDefault()) != null, "the service started no tray");
            var cfg = HostConfig.Load()!;
            Assert.Matches("^[0-9]{9}$", cfg.ConnectId);
            Assert.Equal("Muhasebe", cfg.GroupName);
            Assert.Equal("host", cfg.Flavor);
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PelroTec"))
            {
                Assert.Equal(Path.Combine(dir, "ObreLin.exe"), key!.GetValue("ExePath"));
                Assert.Equal(ServerFixture.ModuleCode, key.GetValue("ModuleCode"));
            }
            using var api = server.Api(await server.SignInAsync());
            Assert.Contains((await api.BookAsync()).Computers, c => c.ConnectId == cfg.ConnectId);

            Assert.Equal(0, Run(dir, state, "--uninstall-silent"));
            // Removal ends the program's running processes, the tray among them.
            await Ui.Until(() => { try { return Process.GetProcessById(tray!.Value).HasExited; } catch (ArgumentException) { return true; } }, "the tray still runs");
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PelroTec"));
            Assert.Null(HostConfig.Load());
        }
        finally
        {
            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PelroTec") != null) Run(dir, state, "--uninstall-silent");
            if (tray != null) try { Process.GetProcessById(tray.Value).Kill(); } catch { }
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
