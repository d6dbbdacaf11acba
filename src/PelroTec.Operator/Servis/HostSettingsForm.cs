using PelroTec.Agent;

namespace PelroTec.Operator.Servis;

/// <summary>Kurulu bilgisayarın ayarları (yönetici): gözetimsiz erişim ve bildirim host.json'a yazılır,
/// çalışan ajana "reload" ile bildirilir. Kaldırma da buradan sorulur.</summary>
internal sealed class HostSettingsForm : Form
{
    readonly HostConfig _cfg;
    readonly CheckBox _unattended, _notify;
    readonly Label _result;

    public static int RunConfigure()
    {
        if (!Product.IsAdmin) return Product.RunElevated("--configure") ? 0 : 1;
        var cfg = HostConfig.Load();
        if (cfg is null)
        {
            MessageBox.Show("Bu bilgisayarda kurulum bulunamadı.", Product.Title(Product.Flavor), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }
        Application.Run(new HostSettingsForm(cfg));
        return 0;
    }

    public static int RunUninstall()
    {
        if (!Product.IsAdmin) return Product.RunElevated("--uninstall") ? 0 : 1;
        var title = Product.Title(Product.Installed?.Flavor ?? Product.Flavor);
        if (MessageBox.Show($"{title} bu bilgisayardan kaldırılsın mı?\n\nKaldırılınca bu bilgisayara uzaktan bağlanılamaz.",
                title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;
        try
        {
            if (MsiSetup.StartUninstall()) return 0;
            Installer.Uninstall(Log.Write);
            Installer.RemoveUserSettings();
            MessageBox.Show($"{title} kaldırıldı.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Write("Kaldırma hatası: " + ex);
            MessageBox.Show("Kaldırılamadı: " + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    HostSettingsForm(HostConfig cfg)
    {
        _cfg = cfg;
        Text = Product.Title(Product.Installed?.Flavor ?? Product.Flavor) + " - Ayarlar";
        Icon = Brand.AppIcon ?? Icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = UiKit.F(9.5f);
        BackColor = Color.White;
        ForeColor = UiKit.Ink;
        ClientSize = new Size(500, 300);

        var info = new Label
        {
            Text = $"{cfg.Name}\n{cfg.FirmName ?? "-"} · {cfg.GroupName ?? "grupsuz"}\nBağlantı ID {UiKit.FormatId(cfg.ConnectId)}\nSunucu {cfg.Server}",
            AutoSize = true, Location = new Point(20, 18), ForeColor = UiKit.Muted,
        };
        _unattended = new CheckBox { Text = "Gözetimsiz erişim (yetkili personel onay beklemeden bağlanır)", Checked = cfg.Unattended, AutoSize = true, Location = new Point(20, 110) };
        _notify = new CheckBox { Text = "Bağlantıda ekranda bildirim göster", Checked = cfg.Notify, AutoSize = true, Location = new Point(20, 138) };
        _result = new Label { Size = new Size(460, 44), Location = new Point(20, 176) };
        var save = UiKit.Filled("Kaydet", UiKit.Accent);
        save.SetBounds(380, 250, 100, 34);
        save.Click += async (_, _) => await SaveAsync();
        var close = UiKit.Outline("Kapat", UiKit.Line, UiKit.Ink);
        close.SetBounds(270, 250, 100, 34);
        close.Click += (_, _) => Close();
        Controls.AddRange(new Control[] { info, _unattended, _notify, _result, save, close });
        AcceptButton = save;
        CancelButton = close;
    }

    async Task SaveAsync()
    {
        _cfg.Unattended = _unattended.Checked;
        _cfg.Notify = _notify.Checked;
        try { _cfg.Save(); }
        catch (Exception ex) { _result.ForeColor = UiKit.Danger; _result.Text = "Kaydedilemedi: " + ex.Message; return; }
        var r = await HostPipe.SendAsync(new HostCommand("reload"), 5000);
        _result.ForeColor = r?.Result == "ok" ? UiKit.Ok : UiKit.Muted;
        _result.Text = r?.Result == "ok"
            ? $"Kaydedildi; servis yeni ayarları kullanıyor (gözetimsiz {(r.Unattended ? "açık" : "kapalı")}, bildirim {(r.Notify ? "açık" : "kapalı")})."
            : "Kaydedildi; servis çalışmıyor, bir sonraki açılışta geçerli olur.";
    }
}
