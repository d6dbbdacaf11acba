/*
 * Runs a five-step installer window: license, account sign-in with optional two-factor code,
 * install options, the install itself, and a done screen. The constructor creates the controls,
 * BuildPages places them on pages keyed 1 to 5, and ShowStep shows one page, after which UpdateUi
 * works out the footer buttons from _step, _busy and _verified. InstallAsync saves a HostConfig
 * first, enrolls the machine only if the account was verified, then runs MsiSetup on a worker
 * thread. Afterwards it either stores the operator token or logs out. The shared _busy flag blocks
 * closing the window, the footer buttons and repeat verification while network or install work is
 * running.
 */
using System.Text.Json;
using PelroTec.Agent;

namespace PelroTec.Operator.Servis;

/// <summary>
/// Host ve Tam (Operatör) paketlerinin kurulum sihirbazı: lisans, hesap + 2FA, MSI kurulumu
/// ve host enrollment. Yüksek DPI'da ölçekli çizilir.
/// </summary>
internal sealed class SetupWizard : Form
{
    private readonly Flavor _flavor;
    private readonly string? _module;
    /// <summary>
    /// Installed configuration loaded at startup; null means a fresh install. It decides whether
    /// module defaults load, whether page 2 shows the already-enrolled box, and it becomes the
    /// object InstallAsync rewrites.
    /// </summary>
    private readonly HostConfig? _existing;
    private readonly OperatorSettings _opSettings;
    private readonly PocApi _api;

    /// <summary>
    /// Ranges from 1 to 5 and matches both the keys of _pages and StepNames index plus one.
    /// </summary>
    private int _step = 1; // ilk ekran lisans
    /// <summary>
    /// Set only by a successful VerifyAsync and cleared when the change-account box toggles;
    /// InstallAsync enrolls the machine only when it is true.
    /// </summary>
    private bool _verified;
    /// <summary>
    /// True while VerifyAsync or InstallAsync is running; it disables the footer and Verify
    /// buttons, makes VerifyAsync return at once, and cancels FormClosing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Kept after login so that InstallAsync can either hand it to the operator settings or log out
    /// with it.
    /// </summary>
    private string? _token;
    /// <summary>
    /// When true, InstallAsync never saves the token and logs out instead.
    /// </summary>
    private bool _limitedToken; // 2FA zorunlu hesapta enroll için yalnızca zorunlu olan kısıtlı token
    /// <summary>
    /// Group i appears at combo index i + 1, because slot 0 is the module-group or no-group entry.
    /// </summary>
    private List<BookGroup> _groups = new();
    /// <summary>
    /// Result of EnrollAsync; ShowDone prefers its names and ID over those in _existing.
    /// </summary>
    private PocApi.Enrolled? _enrolled;
    /// <summary>
    /// Replaced by the module's non-empty "company" string in LoadModuleDefaultsAsync and copied
    /// into cfg.Company on install.
    /// </summary>
    private string _company = "Kuzey Teknoloji";

    // --- pencere içeriği ---
    private readonly StepRail _rail;
    private readonly Panel _body;
    private readonly Button _back;
    private readonly Button _next;

    // ekran 1 = Lisans
    private readonly CheckBox _license;
    // ekran 2 = Hesap
    private readonly TextBox _email;
    private readonly TextBox _password;
    private readonly TextBox _code;
    private readonly Button _verify;
    private readonly Label _verifyMsg;
    private readonly Label _verifiedBox;
    private readonly TextBox _name;
    private readonly ComboBox _group;
    private readonly CheckBox _changeAccount;
    /// <summary>
    /// Assigned in BuildPages, hence the null-forgiving initializers; the constructor wires
    /// handlers that use them only after BuildPages has run.
    /// </summary>
    private Panel _credentials = null!;
    private Panel _afterVerify = null!;
    // ekran 3 = Seçenekler
    private readonly TextBox _dir;
    private readonly CheckBox _service;
    private readonly CheckBox _unattended;
    private readonly CheckBox _notify;
    private readonly CheckBox _desktop;
    // ekran 4 = Kurulum akışı
    private readonly ProgressBar _progress;
    private readonly Label _progressText;
    // ekran 5 = Tamamlandı
    private readonly CheckBox _openNow;

    /// <summary>
    /// Every page is added to _body once; ShowStep toggles Visible instead of swapping controls.
    /// </summary>
    private readonly Dictionary<int, Control> _pages = new();
    /// <summary>
    /// DPI factor set in OnLoad. Px applies it to sizes for controls created after Scale has run,
    /// as in ShowDone; at 144 DPI _k is 1.5, so Px(350) gives 525.
    /// </summary>
    private float _k = 1f;
    private int Px(int v) => (int)Math.Round(v * _k);

    /// <summary>
    /// The rail draws entry i as step i + 1, so this order must match the page keys.
    /// </summary>
    private static readonly string[] StepNames = ["Hoş geldiniz", "Hesaba ekle", "Seçenekler", "Kurulum", "Tamamlandı"];

    public SetupWizard()
    {
        _flavor = Product.Flavor;
        _module = Product.ModuleCode;
        _existing = HostConfig.Load();
        _opSettings = OperatorSettings.Load();
        _api = new PocApi();

        Text = Product.Title(_flavor) + " - Kurulum";
        Icon = Brand.AppIcon;
        AutoScaleMode = AutoScaleMode.None; // DPI ölçeğini kendimiz uygularız (çift uygulama olmasın)
        ClientSize = new Size(560, 410);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = UiKit.F(9.5f);
        ForeColor = UiKit.Ink;

        // API uç noktası: operator.settings; Host paketinde kurulu config'te; ikisi de yoksa resmi.
        var endpoint = _flavor == Flavor.Host
            ? _existing?.Server ?? (_opSettings.Server != new OperatorSettings().Server ? _opSettings.Server : "https://remote-support.example")
            : _opSettings.Server;
        // A Host package prefers the installed config's server. Otherwise it uses the operator
        // settings' server only when it differs from a fresh OperatorSettings default, and falls
        // back to the fixed address in all other cases. A null from ParseServer also falls back to
        // that address.
        _api.Server = PocApi.ParseServer(endpoint) ?? new Uri("https://remote-support.example");
        // Starts checked, so Next is already enabled on step 1.
        _license = new CheckBox { Text = "Lisans sözleşmesini okudum, kabul ediyorum", Checked = true, AutoSize = true };
        _email = new TextBox { Width = 330, Text = _opSettings.Email ?? "" };
        _password = new TextBox { Width = 330, UseSystemPasswordChar = true };
        // Limits the two-factor code to six characters.
        _code = new TextBox { Width = 140, Font = new Font("Consolas", 11), MaxLength = 6 };
        _verify = UiKit.Filled("Doğrula", UiKit.Accent);
        _verify.Size = new Size(96, 34);
        _verifyMsg = new Label { AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = UiKit.Danger };
        _verifiedBox = Box("", UiKit.Ok);
        // Keeps the installed name on update; a fresh install starts from the machine name.
        _name = new TextBox { Width = 160, Text = _existing?.Name ?? Environment.MachineName };
        _group = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
        _changeAccount = new CheckBox { Text = "Farklı hesaba veya gruba ekle (yeniden doğrula)", AutoSize = true };

        _dir = new TextBox { Width = 300, Text = Product.Installed?.Dir ?? Product.DefaultInstallDir };
        // Shown checked and disabled, so the user cannot change it.
        _service = new CheckBox { Text = "Windows servisi olarak kur (her açılışta otomatik başlar)", Checked = true, Enabled = false, AutoSize = true };
        _unattended = new CheckBox { Text = "Gözetimsiz erişim (yetkili personel onay beklemeden bağlanır)", Checked = true, AutoSize = true };
        _notify = new CheckBox { Text = "Bağlantıda ekranda bildirim göster", Checked = true, AutoSize = true };
        _desktop = new CheckBox { Text = "Masaüstü kısayolu oluştur", AutoSize = true };
        // Installed values override the defaults. LoadModuleDefaultsAsync returns early when
        // _existing is set, so these values survive.
        if (_existing != null)
        {
            _unattended.Checked = _existing.Unattended;
            _notify.Checked = _existing.Notify;
        }

        // The marquee style shows no percentage; progress reaches the user only as text in
        // _progressText.
        _progress = new ProgressBar { Width = 330, Height = 10, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        _progressText = new Label { AutoSize = true, ForeColor = UiKit.Muted };
        _openNow = new CheckBox { Text = "Uygulamayı şimdi aç", Checked = true, AutoSize = true };

        _rail = new StepRail { Dock = DockStyle.Left, Width = 170, Steps = StepNames };
        _body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 8), BackColor = Color.White };
        // Alt çubuk her zaman altta tam genişlikte.
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 54,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10, 10, 14, 10),
            BackColor = Color.FromArgb(250, 251, 253),
        };
        // Draws a one-pixel separator along the footer's top edge.
        footer.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(226, 231, 240)); e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
        _next = UiKit.Filled("İleri", UiKit.Accent);
        _back = UiKit.Outline("İptal", UiKit.Line, UiKit.Ink);
        _next.Size = new Size(96, 34);
        _back.Size = new Size(96, 34);
        // With right-to-left flow, the first control added sits at the right edge, so Next is
        // rightmost and Back is to its left.
        footer.Controls.Add(_next);
        footer.Controls.Add(_back);

        // Docking goes in reverse order of addition. The footer, added last, docks first across
        // the full width at the bottom, then the rail takes the left side above it, and _body,
        // added first, fills what remains.
        Controls.Add(_body);
        Controls.Add(_rail);
        Controls.Add(footer);

        // Must run before the handlers below, which touch _credentials and _afterVerify, and
        // before ShowStep(1).
        BuildPages();

        _back.Click += (_, _) => Back();
        _next.Click += async (_, _) => await NextAsync();
        _verify.Click += async (_, _) => await VerifyAsync();
        // Toggling forces a fresh verification: credentials show only while the box is checked,
        // and the verified section hides until VerifyAsync succeeds again.
        _changeAccount.CheckedChanged += (_, _) =>
        {
            _verified = false;
            _credentials.Visible = _changeAccount.Checked;
            _afterVerify.Visible = false;
            UpdateUi();
        };
        _license.CheckedChanged += (_, _) => UpdateUi();
        _name.TextChanged += (_, _) => UpdateUi();
        // Enter in the password or code box starts verification; SuppressKeyPress keeps the key
        // from reaching the textbox.
        _password.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await VerifyAsync(); } };
        _code.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await VerifyAsync(); } };

        // Module defaults are fetched only once the window is visible, so a failure message can
        // appear on the account page.
        Shown += async (_, _) => await LoadModuleDefaultsAsync();
        // Blocks closing the window while verification or installation is running.
        FormClosing += (_, e) => { if (_busy) e.Cancel = true; };
        ShowStep(1);
    }

    protected override void OnLoad(EventArgs e)
    {
        // The factor is DPI over 96, for example 144 / 96 = 1.5. Scaling happens only when it
        // differs from 1 by more than 1%. Scale resizes the form and every existing child once,
        // and AutoScaleMode.None keeps WinForms from scaling a second time.
        var factor = UiKit.Dpi(this) / 96f;
        if (Math.Abs(factor - 1f) > 0.01f)
        {
            _k = factor;
            Scale(new SizeF(factor, factor));
            CenterToScreen();
        }
        base.OnLoad(e);
    }

    // ----------------------------------------------------------------- ekranlar
    private void BuildPages()
    {
        // The Host package adds a group picker and Host-specific texts; every other flavor gets
        // the operator versions.
        var host = _flavor == Flavor.Host;

        // Page builds ignore null items, so the update notice appears only when a config is
        // installed.
        _pages[1] = Page(
            H2("Hoş geldiniz"),
            P(host
                ? "Bu kurulum, bilgisayarınıza Kuzey Teknoloji Destek uygulamasını Windows servisi olarak kurar. Bilgisayar yeniden başlasa da otomatik çalışır ve saatin yanında görünür."
                : "Bu kurulum, Kuzey Operatör uygulamasını (tam paket) Windows servisi olarak kurar. Bu bilgisayardan diğer bilgisayarlara bağlanabilir, bilgisayar yeniden başlasa da bu bilgisayara bağlanılabilir."),
            P("Kurulumu tamamlamak için Kuzey Teknoloji'nin size verdiği yetkili kullanıcı bilgileri gerekir; bilgisayar bu hesaba ve seçilen gruba eklenir."),
            _existing != null ? Box($"Bu bilgisayarda kurulu: {_existing.Name} · {_existing.FirmName}. Kurulum güncellenecek, Bağlantı ID aynı kalır.", UiKit.Accent) : null,
            _license);

        // _verifyMsg also shows the module-not-found message from LoadModuleDefaultsAsync.
        _credentials = Stack(Field("E-posta", _email), Field("Parola", _password), Field("Doğrulama kodu (hesapta 2FA açıksa)", _code), _verify, _verifyMsg);
        // Only the Host flavor offers a group; the operator flavor asks just for the computer
        // name.
        _afterVerify = Stack(_verifiedBox, host
            ? Row(Field("Bilgisayar adı", _name), Field("Grup", _group))
            : Field("Bilgisayar adı", _name));
        _afterVerify.Visible = false;
        // The already-enrolled box needs both a ConnectId and a FirmName in the installed config.
        var existingAccount = _existing?.ConnectId != null && _existing.FirmName != null
            ? Box($"✔ Bu bilgisayar zaten ekli: {_existing.FirmName} · {_existing.GroupName ?? "grupsuz"} · {_existing.Name} (ID {UiKit.FormatId(_existing.ConnectId)})", UiKit.Ok)
            : null;
        // The CheckedChanged handler is attached only after BuildPages returns, so this assignment
        // doesn't run it; visibility is set directly on the next line. With the box checked,
        // AccountOk can only come from a successful verification.
        if (existingAccount == null) _changeAccount.Checked = true;
        _credentials.Visible = existingAccount == null;
        _pages[2] = Page(
            H2("Bilgisayarı hesaba ekle"),
            Small("Yetkili kullanıcının (yönetim panelindeki hesap) bilgilerini girin. Doğrulanmayan bilgisayar listeye eklenmez ve kurulum tamamlanmaz."),
            existingAccount,
            existingAccount == null ? null : _changeAccount,
            _credentials,
            _afterVerify);

        var dirBrowse = UiKit.Outline("...", UiKit.Line, UiKit.Ink, 9);
        dirBrowse.Size = new Size(34, 26);
        dirBrowse.Click += (_, _) =>
        {
            using var fb = new FolderBrowserDialog { SelectedPath = _dir.Text };
            // A PelroTec subfolder is appended to whatever folder the user picks.
            if (fb.ShowDialog(this) == DialogResult.OK) _dir.Text = Path.Combine(fb.SelectedPath, "PelroTec");
        };
        _pages[3] = Page(
            H2("Kurulum seçenekleri"),
            Field("Kurulum klasörü", Row(_dir, dirBrowse)),
            _service,
            _unattended,
            _notify,
            _desktop,
            host ? Small("Seçeneklerin varsayılanları yönetim panelindeki Host modülünden gelir.") : null);

        _pages[4] = Page(H2("Kuruluyor"), _progress, _progressText);
        // Holds only its heading until ShowDone fills in the rest after a successful install.
        _pages[5] = Page(H2("Kurulum tamamlandı"));

        // Every page starts hidden; ShowStep makes one visible.
        foreach (var page in _pages.Values) { page.Visible = false; _body.Controls.Add(page); }
    }

    private void ShowDone()
    {
        // Keeps the heading at index 0 and disposes everything else, so a repeat run does not
        // duplicate content. Disposing a control removes it from its parent, so the loop ends.
        var page = (FlowLayoutPanel)_pages[5];
        while (page.Controls.Count > 1) page.Controls[1].Dispose();
        // Fresh enrollment results win over the installed config, and the firm name falls back to
        // empty text.
        var who = _enrolled?.FirmName ?? _existing?.FirmName ?? "";
        var group = _enrolled?.GroupName ?? _existing?.GroupName;
        var info = P(_flavor == Flavor.Host
            ? "Bilgisayar " + who + " hesabına" + (group == null ? " eklendi." : " ve " + group + " grubuna eklendi.")
              + " Yönetim panelinde Cihazlar ve operatör uygulamasında Bilgisayarlarım listesinde görünür."
            : "Kuzey Operatör kuruldu ve " + who + " hesabına bağlandı. Windows açılışında servisle başlar; bu bilgisayarın ID'si sabittir.");
        // Sizes use Px because these controls are created after OnLoad has already scaled the
        // form.
        info.MaximumSize = new Size(Px(350), 0);
        info.Margin = new Padding(0, 0, 0, Px(10));
        page.Controls.Add(info);
        var idPanel = new Panel { Size = new Size(Px(330), Px(62)), BackColor = UiKit.Panel, Margin = new Padding(0, Px(4), 0, Px(8)) };
        idPanel.Controls.Add(new Label { Text = "Bağlantı ID", Font = UiKit.F(8.5f, FontStyle.Bold), AutoSize = true, Location = new Point(Px(12), Px(8)) });
        idPanel.Controls.Add(new Label
        {
            Text = UiKit.FormatId(_enrolled?.ConnectId ?? _existing?.ConnectId),
            Font = UiKit.F(16, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(Px(10), Px(26))
        });
        page.Controls.Add(idPanel);
        // The same _openNow checkbox is re-added on every rebuild, so its checked state carries
        // over.
        page.Controls.Add(_openNow);
    }

    private void ShowStep(int step)
    {
        _step = step;
        // Exactly one page is visible: the one whose key equals step.
        foreach (var (idx, c) in _pages) c.Visible = idx == step;
        _rail.Current = step;
        UpdateUi();
        // On the account page, focus goes to the email box if it is empty, otherwise to the
        // password box.
        if (step == 2 && _credentials.Visible && !_verified) ((_email.Text.Length == 0 ? _email : _password)).Focus();
    }

    /// <summary>
    /// The account is acceptable when it has just been verified, or when an installed ConnectId
    /// exists and the user has not asked to change the account.
    /// </summary>
    private bool AccountOk => _verified || (_existing?.ConnectId != null && _changeAccount.Checked == false);

    private void UpdateUi()
    {
        // Step 2 requires a non-blank name only after a fresh verification; keeping an existing
        // enrollment passes whatever the name box holds. Step 4 never allows Next, while steps 3
        // and 5 always do.
        var valid = _step switch
        {
            1 => _license.Checked, // lisansı kabul etmeden kurulum yapılamaz
            2 => AccountOk && (!_verified || _name.Text.Trim().Length > 0),
            4 => false,
            _ => true,
        };
        _next.Enabled = valid && !_busy;
        _next.BackColor = _next.Enabled ? UiKit.Accent : UiKit.Line;
        _next.Text = _step == 3 ? "Kur" : _step == 5 ? "Bitir" : "İleri";
        _back.Text = _step == 1 ? "İptal" : "Geri";
        // Going back is impossible while installing or after it has finished.
        _back.Enabled = !_busy && _step is not 4 and not 5;
        _verify.Enabled = !_busy;
    }

    private void Back()
    {
        // On the first page, this button reads İptal and closes the wizard.
        if (_step == 1) { Close(); return; }
        ShowStep(_step - 1);
    }

    private async Task NextAsync()
    {
        // Step 4 has no case, and Next is disabled there anyway.
        switch (_step)
        {
            case 1:
            case 2:
                ShowStep(_step + 1);
                break;
            case 3:
                await InstallAsync();
                break;
            case 5:
                Finish();
                break;
        }
    }

    private async Task LoadModuleDefaultsAsync()
    {
        // Runs only for a fresh install from a package that carries a module code.
        if (_module == null || _existing != null) return;
        JsonElement mod;
        // A missing or inactive module leaves the checkbox defaults unchanged and shows a warning
        // on the account page's message label.
        if (await _api.PublicModuleAsync(_module) is { } m) mod = m;
        else { _verifyMsg.Text = "Host modülü sunucuda bulunamadı veya pasif. İndirdiğiniz kurulum dosyasını kontrol edin."; return; }
        // Each value is applied only when its JSON type matches: a non-empty string for company,
        // and literal true or false for the two flags.
        if (mod.TryGetProperty("company", out var co) && co.ValueKind == JsonValueKind.String)
        {
            var name = co.GetString();
            if (name is { Length: > 0 }) _company = name;
        }
        if (mod.TryGetProperty("host", out var host) && host.ValueKind == JsonValueKind.Object)
        {
            if (host.TryGetProperty("unattended", out var u) && u.ValueKind is JsonValueKind.True or JsonValueKind.False) _unattended.Checked = u.GetBoolean();
            if (host.TryGetProperty("notify", out var n) && n.ValueKind is JsonValueKind.True or JsonValueKind.False) _notify.Checked = n.GetBoolean();
        }
    }

    // ---------------------------------------------------------------- 2. ekran
    private async Task VerifyAsync()
    {
        // Stops a second login while one is running, for example Enter pressed during a click.
        if (_busy) return;
        // The email is trimmed for this check but the password is not, so a password of spaces
        // still passes.
        if (_email.Text.Trim().Length == 0 || _password.Text.Length == 0)
        {
            _verifyMsg.Text = "E-posta ve parolayı girin.";
            return;
        }
        _busy = true;
        _verifyMsg.Text = "Doğrulanıyor...";
        _verifyMsg.ForeColor = UiKit.Muted;
        UpdateUi();
        try
        {
            PocApi.LoginResult response;
            try
            {
                // The code is sent only when non-blank; otherwise the server can answer with
                // Need2fa.
                response = await _api.LoginAsync(_email.Text.Trim(), _password.Text, _code.Text.Trim().Length > 0 ? _code.Text.Trim() : null);
                // Returning here keeps _verified false; the finally block still clears _busy.
                if (response.Need2fa)
                {
                    _verifyMsg.Text = "Hesapta iki adımlı doğrulama açık: Google Authenticator kodunu girip yeniden Doğrula'ya basın.";
                    _verifyMsg.ForeColor = UiKit.Accent;
                    _code.Focus();
                    return;
                }
                if (string.IsNullOrEmpty(response.Token)) { Fail("Giriş yapılamadı."); return; }
                // A limited token is still used for enrollment, but InstallAsync will not keep it.
                _limitedToken = response.MustEnroll2fa;
                _token = response.Token;
                // The token must be on the API client before MeAsync and EnrollGroupsAsync, which
                // run under it.
                _api.Token = response.Token;
                var me = await _api.MeAsync();
                _groups = await _api.EnrollGroupsAsync();
                _group.Items.Clear();
                _group.Items.Add(_module != null ? "Modülün grubu" : "Grupsuz");
                foreach (var g in _groups) _group.Items.Add(g.Name);
                // Preselects the installed group by exact name, shifted by one for slot 0. With
                // groups [A, B] and installed group B, FindIndex gives 1, so SelectedIndex becomes
                // 2; with no match, slot 0 is selected.
                var preselect = _existing?.GroupName is { } gname ? _groups.FindIndex(g => g.Name == gname) : -1;
                _group.SelectedIndex = preselect >= 0 ? preselect + 1 : 0;
                // Shows the full name when it is non-empty, otherwise the email, followed by the
                // firm.
                _verifiedBox.Text = "✔ Doğrulandı: " + (me.FullName.Length > 0 ? me.FullName : me.Email) + " · " + me.FirmName;
                _verified = true;
                _verifyMsg.Text = "";
                _credentials.Visible = false;
                _afterVerify.Visible = true;
                _name.Focus();
            }
            catch (PocApiException ex)
            {
                // A 401 status or an error code containing "invalid" in any case gets the generic
                // wrong-credentials text; any other API error is described by PocApi.Describe.
                Fail(ex.Status == System.Net.HttpStatusCode.Unauthorized || ex.Code.Contains("invalid", StringComparison.OrdinalIgnoreCase)
                    ? "E-posta, parola veya doğrulama kodu hatalı."
                    : PocApi.Describe(ex));
            }
        }
        finally
        {
            // Runs on every exit path, including the Need2fa and empty-token returns, so the
            // buttons come back.
            _busy = false;
            UpdateUi();
        }
    }

    private void Fail(string text)
    {
        _verifyMsg.Text = text;
        _verifyMsg.ForeColor = UiKit.Danger;
    }

    // ---------------------------------------------------------------- 4-5. ekran
    private async Task InstallAsync()
    {
        // _busy is set before ShowStep(4), so UpdateUi disables the buttons and the window cannot
        // be closed during installation.
        _busy = true;
        ShowStep(4);
        try
        {
            // 1) Yapılandırmayı MSI'den önce hazırla ve kaydet: MSI akışı bunu okur.
            var cfg = _existing ?? new HostConfig();
            // Only scheme, host and port are stored, so any path in the server address is dropped.
            cfg.Server = _api.Server.GetLeftPart(UriPartial.Authority);
            // A package without a module code keeps the previously stored one.
            cfg.ModuleCode = _module ?? cfg.ModuleCode;
            cfg.Unattended = _unattended.Checked;
            cfg.Notify = _notify.Checked;
            cfg.Company = _company;
            // The device key comes from the config before enrollment and is sent to EnrollAsync.
            var deviceKey = cfg.DeviceKey();
            // 2) Hesaba ekle (doğrulamadan geçilmediyse mevcut bağlantı yeniden gerekmez).
            if (_verified)
            {
                // Without a fresh verification, the existing ConnectId, names and installer email
                // in cfg stay as they were.
                _progressText.Text = "Bilgisayar hesaba ekleniyor...";
                var name = _name.Text.Trim();
                // Combo index k above 0 maps to _groups[k - 1], so index 2 gives _groups[1]; slot
                // 0 and the operator flavor send no group.
                Guid? groupId = _flavor == Flavor.Host && _group.SelectedIndex > 0 ? _groups[_group.SelectedIndex - 1].Id : null;
                _enrolled = await _api.EnrollAsync(deviceKey, name, groupId, _module, _flavor == Flavor.Host ? "host" : "operator");
                cfg.ConnectId = _enrolled.ConnectId;
                // The server-side name wins unless it comes back empty.
                cfg.Name = _enrolled.Name.Length > 0 ? _enrolled.Name : name;
                cfg.FirmName = _enrolled.FirmName;
                cfg.GroupName = _enrolled.GroupName;
                cfg.InstalledBy = _email.Text.Trim();
            }
            cfg.InstalledAt = DateTimeOffset.Now;
            cfg.Flavor = _flavor == Flavor.Host ? "host" : "operator";
            cfg.Save();
            // MsiSetup receives the same authority-only address that was saved in the config.
            var server = new Uri(_api.Server.GetLeftPart(UriPartial.Authority));
            // These control values are read here on the UI thread, because the worker thread
            // started by Task.Run must not touch controls.
            var installDir = _dir.Text.Trim();
            var desktop = _desktop.Checked;
            // Progress text from the worker is marshalled back to the UI thread with BeginInvoke.
            await Task.Run(() => MsiSetup.InstallAsync(server, _flavor, installDir, _module, desktop,
                text => BeginInvoke(new MethodInvoker(() => _progressText.Text = text))));
            // Operatör: uygulama oturumu aynı hesapla açılır; kısıtlı token verilmez, diğer durumlarda oturum kapatılır.
            if (_flavor == Flavor.Operator && _token != null && !_limitedToken)
            {
                // Only the operator flavor with a full token keeps the session. A limited token,
                // or any Host install after login, ends with a logout.
                _opSettings.Email = _email.Text.Trim();
                _opSettings.SetToken(_token);
                _opSettings.Save();
            }
            else if (_token != null)
            {
                await _api.LogoutAsync();
            }
            // _busy is cleared before ShowStep(5), so UpdateUi can enable the Bitir button.
            _busy = false;
            ShowDone();
            ShowStep(5);
        }
        catch (Exception ex)
        {
            // On any failure, the full exception goes to the log, the user sees a short message,
            // and the wizard returns to the options page so Kur can be pressed again.
            _busy = false;
            Log.Write("Kurulum hatası: " + ex);
            MessageBox.Show(this, "Kurulum tamamlanamadı:\n" + (ex is PocApiException pe ? PocApi.Describe(pe) : ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            ShowStep(3);
        }
    }

    private void Finish()
    {
        // Hides the window, then asks the tray app every 500 ms, for up to 15 seconds, to show
        // itself. It stops early when SignalShow returns true and closes the wizard either way.
        // This loop runs on the UI thread.
        if (_openNow.Checked)
        {
            // Tepsi uygulamasından 15 saniyeye kadar pencereyi göstermesini iste.
            Hide();
            var until = Environment.TickCount64 + 15000;
            while (Environment.TickCount64 < until)
            {
                if (TrayApp.SignalShow()) break;
                Thread.Sleep(500);
            }
        }
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        // The API client is owned by this form and is released with it.
        if (disposing) _api.Dispose();
        base.Dispose(disposing);
    }

    // ------------------------------------------------------------- yardımcılar
    /// <summary>Soldaki adım çubuğu.</summary>
    private sealed class StepRail : Control
    {
        /// <summary>
        /// Set once from the constructor with StepNames.
        /// </summary>
        public string[] Steps { get; set; } = [];
        /// <summary>
        /// Setting the current step repaints the rail at once.
        /// </summary>
        public int Current { get => _current; set { _current = value; Invalidate(); } }
        private int _current = 1;

        public StepRail()
        {
            // Custom double-buffered painting that also redraws whenever the rail is resized.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = UiKit.Panel;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Scales by the rail's own DPI with integer math; at 120 DPI, D(30) = 3600 / 96 = 37,
            // with the fraction dropped.
            int D(int v) => v * UiKit.Dpi(this) / 96;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var line = new Pen(Color.FromArgb(226, 231, 240))) g.DrawLine(line, Width - 1, 0, Width - 1, Height);
            var y = D(18);
            // The logo is drawn D(130) wide with its aspect ratio kept; Math.Max keeps a
            // zero-width image from dividing by zero.
            if (Brand.Logo is { } logo)
            {
                var w = D(130);
                var h = logo.Height * w / Math.Max(1, logo.Width);
                g.DrawImage(logo, D(16), y, w, h);
                y += h + D(18);
            }
            using var font = UiKit.F(9.5f);
            using var fontBold = UiKit.F(9.5f, FontStyle.Bold);
            using var numFont = UiKit.F(8, FontStyle.Bold);
            for (var i = 0; i < Steps.Length; i++)
            {
                var num = i + 1;
                var row = new Rectangle(D(10), y, Width - D(22), D(30));
                // Earlier steps count as done, get a green badge and a check mark; the current
                // step is highlighted; later steps are grey.
                var done = num < _current;
                var active = num == _current;
                if (active) using (var path = UiKit.Rounded(row, D(6))) g.FillPath(Brushes.White, path);
                var badge = new Rectangle(row.X + D(6), row.Y + D(5), D(20), D(20));
                using (var fill = new SolidBrush(done ? UiKit.Ok : active ? Brand.Orange : Color.FromArgb(226, 231, 240)))
                    g.FillEllipse(fill, badge);
                TextRenderer.DrawText(g, done ? "✓" : num.ToString(), numFont, badge, done || active ? Color.White : UiKit.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, Steps[i], active ? fontBold : font,
                    new Rectangle(badge.Right + D(8), row.Y, row.Width - D(34), row.Height),
                    active ? Color.FromArgb(143, 58, 0) : done ? UiKit.Ok : UiKit.Muted,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
                // Rows are 30 units tall on a 34-unit pitch, which leaves a 4-unit gap between
                // them.
                y += D(34);
            }
        }
    }

    /// <summary>
    /// Null items are skipped, so callers can pass conditional controls inline.
    /// </summary>
    private static FlowLayoutPanel Page(params Control?[] items)
    {
        var p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        foreach (var c in items) if (c != null) p.Controls.Add(c);
        return p;
    }

    /// <summary>
    /// An auto-sized vertical group with no margin, so a whole section such as the credentials or
    /// the after-verify part can be hidden through a single Visible flag.
    /// </summary>
    private static Panel Stack(params Control?[] items)
    {
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0) };
        foreach (var c in items) p.Controls.Add(c!);
        return p;
    }

    /// <summary>
    /// Lays its items out side by side, as with the folder box and its browse button, or the name
    /// and group fields.
    /// </summary>
    private static Panel Row(params Control[] items)
    {
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(0) };
        foreach (var c in items) p.Controls.Add(c);
        return p;
    }

    /// <summary>
    /// Puts a bold caption above the input and clears the input's own margin so it lines up with
    /// the caption.
    /// </summary>
    private static Control Field(string label, Control input)
    {
        var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0, 0, 10, 6) };
        flow.Controls.Add(new Label { Text = label, AutoSize = true, Font = UiKit.F(8.5f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 3) });
        input.Margin = new Padding(0);
        flow.Controls.Add(input);
        return flow;
    }

    /// <summary>
    /// These sizes are unscaled pixels. Labels built before OnLoad are scaled by Scale, which is
    /// why ShowDone adjusts its own sizes with Px.
    /// </summary>
    private static Label H2(string text) => new() { Text = text, AutoSize = true, Font = UiKit.F(12.5f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 10) };

    private static Label P(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(350, 0), ForeColor = Color.FromArgb(59, 69, 86), Margin = new Padding(0, 0, 0, 10) };

    private static Label Small(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(350, 0), ForeColor = UiKit.Muted, Font = UiKit.F(8.5f), Margin = new Padding(0, 0, 0, 10) };

    /// <summary>
    /// The background is a green tint when the text color is UiKit.Ok, and AccentSoft for any other
    /// color.
    /// </summary>
    private static Label Box(string text, Color color) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(350, 0), Padding = new Padding(8, 6, 8, 6),
        Margin = new Padding(0, 0, 0, 10), ForeColor = color, BackColor = color == UiKit.Ok ? Color.FromArgb(232, 245, 238) : UiKit.AccentSoft,
        Font = UiKit.F(9.0f),
    };
}
