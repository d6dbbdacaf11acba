/*
 * Picks a process role from the first command-line argument, compared case-insensitively. Service,
 * update-apply and silent install/uninstall return before WinForms is initialised. The interactive
 * roles first install exception logging; agent and tray only log, while the others also show a
 * message box. With no known role, the code chooses in order: an installed copy opens the tray, a
 * Host build runs setup, a misnamed host file warns and exits, an existing installation offers
 * update or open, and the one-time install prompt runs before the main window. Each path's return
 * value becomes the process exit code.
 */
using System.Diagnostics;
using PelroTec.Operator.Servis;

namespace PelroTec.Operator;

/// <summary>
/// Giriş noktası. Birden fazla rol aynı dosyadan çalışır (hizmet mimarisi):
/// oturum kapalıyken bile uzaktan erişilebilsin diye çekirdek, Windows servisi
/// olarak arka planda durur; kullanıcı simgesi ve görüntü aracı her oturumda
/// kendi başına açılır.
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Only `args[0]` selects the role; any further arguments are read by the individual
        // handlers, such as the install arguments or `--show`.
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";

        // Servis, görünür arayüz gerektirmez; en hafif yolu o.
        if (mode == "--service")
            return ServiceRunner.Run();

        if (mode == "--apply-update") return Servis.AppUpdate.RunApply();

        // Sessiz kurulum ve kaldırma — arayüzsüz.
        if (mode == "--install-silent") return Servis.SilentInstall.Install(args);
        if (mode == "--uninstall-silent") return Servis.SilentInstall.Uninstall();

        // This must come before any form is created; every headless branch above has already
        // returned.
        ApplicationConfiguration.Initialize();

        // Agent and tray run in the background, where a modal error box would have no one to
        // dismiss it.
        bool background = mode is "--agent" or "--tray";
        Application.ThreadException += (_, e) =>
        {
            Log.Write($"Hata ({mode}): {e.Exception}");
            // Arka plan süreçlerinde iletişim kutusu açılacak kimse yok;
            // yalnızca günlüğe yazılır.
            if (!background)
                MessageBox.Show(e.Exception.Message, Product.Title(Product.Flavor),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // Exceptions on non-UI threads are only logged, in every mode.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Write($"Beklenmeyen hata ({mode}): {e.ExceptionObject}");

        switch (mode)
        {
            case "--agent":
                return Servis.AgentApp.Run();

            case "--tray":
                // `--show` may appear in any position after the role.
                return TrayApp.Run(args.Contains("--show", StringComparer.OrdinalIgnoreCase));

            case "--setup":
                return RunSetup();

            case "--configure":
                return HostSettingsForm.RunConfigure();

            case "--uninstall":
                return HostSettingsForm.RunUninstall();
        }

        // Rolsüz çalıştırma: kurulu kopyaysa simgeyi aç.
        if (Product.RunningInstalled)
            return TrayApp.Run(true);

        // A Host build that is not running from an installed copy goes straight to setup instead
        // of the prompts below.
        if (Product.Flavor == Flavor.Host)
            return RunSetup();

        // Host paketi adıyla çalışıyor ama hangi firmaya ait olduğu okunamadı.
        if (Path.GetFileName(Environment.ProcessPath ?? "").StartsWith("ObreLin", StringComparison.OrdinalIgnoreCase))
        {
            // Reached when the executable carries the host package's file-name prefix but the
            // build is not the Host flavour. The program warns and exits with code 1.
            MessageBox.Show("Bu kurulum dosyasının hangi firmaya ait olduğu okunamadı.\n\nDosya" +
                " başka bir yerden kopyalanmış veya sıkıştırılmış olabilir. Lütfen" +
                " size verilen bağlantıdan (…/d/KOD) bu bilgisayara doğrudan yeniden" +
                " indirip çalıştırın.", "Örnek Yazılım",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        // Loaded here because the install prompt further down reads and updates
        // `InstallPromptDismissed`.
        var settings = OperatorSettings.Load();
        var installed = Product.Installed;
        if (installed != null)
        {
            var answer = MessageBox.Show(
                $"Bu bilgisayarda {Product.Title(installed.Flavor)} kurulu (sürüm {installed.Version}).\n\n" +
                $"Evet: kurulumu bu sürümle güncelle ({Product.Version})\n" +
                "Hayır: kurulu uygulamayı aç",
                Product.Title(Flavor.Operator),
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Yes relaunches elevated with `--setup`, and this process exits either way: 0 if the
            // elevated start succeeded, 1 otherwise.
            if (answer == DialogResult.Yes)
            {
                if (Product.RunElevated("--setup"))
                    return 0;
                return 1;
            }
            // No first asks a running tray instance to show itself and only launches the installed
            // executable if that fails. Cancel also ends here with 0 and does nothing.
            if (answer == DialogResult.No && !TrayApp.SignalShow())
                Process.Start(new ProcessStartInfo(installed.ExePath) { UseShellExecute = true });
            return 0;
        }

        if (!settings.InstallPromptDismissed)
        {
            var choice = MessageBox.Show(
                "Tempo Operatör bu bilgisayara kurulsun mu?\n\n" +
                "Kurulunca Windows servisi olarak açılışta otomatik başlar;" +
                " uygulama kapalıyken ve bilgisayar yeniden başladığında da bu bilgisayara" +
                " bağlanılabilir. Kurulum için yetkili kullanıcı bilgileriniz istenir.\n\n" +
                "Evet: kur      Hayır: kurmadan çalıştır (bir daha sorma; Ayarlar'dan kurulabilir)",
                Product.Title(Flavor.Operator),
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (choice == DialogResult.Cancel) return 0;
            // If elevation is refused, control falls through to the main window without recording
            // a dismissal, so the prompt appears again on the next start.
            if (choice == DialogResult.Yes)
            {
                // Yükseltme reddedilirse kurmadan çalıştırılır.
                if (Product.RunElevated("--setup"))
                    return 0;
            }
            else
            {
                // Only the No answer is persisted, which suppresses the prompt from then on.
                settings.InstallPromptDismissed = true;
                settings.Save();
            }
        }

        Application.Run(new MainWindow());
        return 0;
    }

    /// <summary>
    /// Kurulum sihirbazı; yönetici değilse yetki yükseltilerek yeniden başlatılır.
    /// </summary>
    private static int RunSetup()
    {
        // A non-admin process relaunches itself elevated and exits instead of showing the wizard
        // itself.
        if (!Product.IsAdmin)
            return Product.RunElevated("--setup") ? 0 : 1;

        Application.Run(new SetupWizard());
        return 0;
    }
}
