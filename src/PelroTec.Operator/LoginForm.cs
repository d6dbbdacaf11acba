/*
 * Runs the login dialog, which takes a server address, e-mail, password and, only when asked for,
 * a six-digit code, then trades them for a token through the shared PocApi. Each click of the
 * login button runs LoginAsync. It checks the inputs, points the API at the parsed server and
 * sends the login. A 2FA challenge reveals the code row and keeps the dialog open, so the next
 * click resends the login with the code. Success stores Token and sets DialogResult to OK. The
 * caller can then read Token, Email and ServerText.
 */
using System.Diagnostics;
using PelroTec.Agent;

namespace PelroTec.Operator;

/// <summary>Panelle aynı e-posta + 2FA girişi.</summary>
internal sealed class LoginForm : Form
{
    /// <summary>
    /// Shared with the caller; its Server property is overwritten on every login attempt, even one
    /// that later fails.
    /// </summary>
    private readonly PocApi _api;
    private readonly TextBox _server, _email, _password, _code;
    private readonly Panel _codeRow;
    private readonly Label _error;
    private readonly Button _ok;
    /// <summary>
    /// Stays null until a login succeeds; a 2FA prompt or an enrollment demand leaves it unset.
    /// </summary>
    public string? Token { get; private set; }
    public string Email => _email.Text.Trim();
    public string ServerText => _server.Text.Trim();

    public LoginForm(PocApi api, string server, string email, string? note)
    {
        _api = api;
        Text = "PelroTec - Giriş";
        Icon = Brand.AppIcon ?? Icon;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        BackColor = Color.White; ForeColor = UiKit.Ink;
        ClientSize = new Size(420, 520);
        ShowInTaskbar = true;

        // Üst şerit: logo (turuncu alt çizgi) + başlık
        var head = new Panel { Dock = DockStyle.Top, Height = 70 };
        // Redrawn on every paint from the current width, so the 3-pixel orange strip along the
        // header's bottom edge follows resizing.
        head.Paint += (_, e) =>
        {
            using var b = new SolidBrush(Brand.Orange);
            e.Graphics.FillRectangle(b, 0, head.Height - 3, head.Width, 3);
        };
        var logo = Brand.Logo;
        if (logo is not null)
            head.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(120, 46), Location = new Point(18, 10) });
        head.Controls.Add(new Label { Text = "Operatör girişi", AutoSize = true, ForeColor = UiKit.Muted, Font = new Font("Segoe UI", 10.5f), Location = new Point(150, 24) });

        var ch = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22, 14, 22, 0) };
        ch.AutoScroll = true;
        // col and ch are the same panel, so every row below lands in the scrolling top-down
        // column.
        var col = ch;
        if (!string.IsNullOrEmpty(note))
            col.Controls.Add(new Label
            {
                Text = note, AutoSize = true, MaximumSize = new Size(370, 0),
                BackColor = UiKit.WarnBg, Padding = new Padding(8), Margin = new Padding(0, 0, 0, 10)
            });

        _server = new TextBox { Font = new Font("Segoe UI", 10.5f) };
        _email = new TextBox { Font = new Font("Segoe UI", 10.5f) };
        _password = new TextBox { Font = new Font("Segoe UI", 10.5f), UseSystemPasswordChar = true };
        // MaxLength 6 matches the six-digit code the user is prompted for.
        _code = new TextBox { Font = new Font("Consolas", 13), MaxLength = 6 };
        _server.Text = server;
        _email.Text = email;

        col.Controls.Add(Row("Sunucu", _server));
        col.Controls.Add(Row("E-posta", _email));
        col.Controls.Add(Row("Parola", _password));
        _codeRow = Row("Doğrulama kodu (Google Authenticator)", _code);
        // Hidden until the server answers with Need2fa, and its visibility decides whether a code
        // is sent at all.
        _codeRow.Visible = false;
        col.Controls.Add(_codeRow);

        _error = new Label { AutoSize = true, ForeColor = UiKit.Danger, MaximumSize = new Size(360, 0), Margin = new Padding(0, 6, 0, 0) };
        col.Controls.Add(_error);
        col.Controls.Add(new Label { Text = "Hesabınızı yönetim panelinde yöneticiniz oluşturur. Şifrenizi unuttuysanız yöneticinize başvurun.", AutoSize = true, MaximumSize = new Size(370, 0), ForeColor = UiKit.Muted, Font = new Font("Segoe UI", 8.75f), Margin = new Padding(0, 10, 0, 0) });

        _ok = UiKit.Filled("Giriş yap", UiKit.Accent, 10.5f);
        _ok.Size = new Size(130, 40);
        // The handler awaits LoginAsync, which disables this button while the request runs so a
        // second click cannot overlap it.
        _ok.Click += async (_, _) => await LoginAsync();
        var cancel = UiKit.Outline("Kapat", UiKit.Line, UiKit.Ink, 10f);
        cancel.Size = new Size(100, 40);
        // Closes the dialog with Cancel without any handler, leaving Token null.
        cancel.DialogResult = DialogResult.Cancel;
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(18, 10, 18, 12)
        };
        bar.Controls.Add(_ok);
        bar.Controls.Add(cancel);
        // Enter submits the login and Escape acts as the close button.
        AcceptButton = _ok;
        CancelButton = cancel;

        // The Fill panel is added before the docked bars, so the top and bottom bars are laid out
        // first and it takes the space between them.
        Controls.Add(ch);
        Controls.Add(bar);
        Controls.Add(head);
        // Focuses the e-mail box if it is empty, otherwise the password box when an e-mail was
        // prefilled.
        Shown += (_, _) => (_email.Text.Length == 0 ? (Control)_email : _password).Focus();
    }

    private static Panel Row(string label, TextBox box)
    {
        // Label at y 4 and the 38-high box at y 28 together fit inside the 72-pixel row.
        var p = new Panel { Width = 370, Height = 72, Margin = new Padding(0, 0, 0, 4) };
        p.Controls.Add(new Label
            { Text = label, AutoSize = true, Font = new Font("Segoe UI", 9.75f, FontStyle.Bold), Location = new Point(0, 4) });
        var wrap = RoundPanel.Wrap(box, Color.White, UiKit.Line, 38, new Padding(10, 0, 10, 0));
        wrap.Location = new Point(0, 28);
        wrap.Width = 370;
        p.Controls.Add(wrap);
        return p;
    }

    private async Task LoginAsync()
    {
        _error.Text = "";
        // A null result from ParseServer stops the attempt before the API or the button is
        // touched.
        var url = PocApi.ParseServer(_server.Text);
        if (url is null) { _error.Text = "Sunucu adresi geçersiz."; return; }
        if (Email.Length == 0 || _password.Text.Length == 0)
        {
            _error.Text = "E-posta ve parolayı girin.";
            return;
        }

        _api.Server = url;
        _ok.Enabled = false;
        try
        {
            // The first attempt sends a null code; only after the code row is shown does the
            // trimmed code go along.
            var r = await _api.LoginAsync(Email, _password.Text, _codeRow.Visible ? _code.Text.Trim() : null);
            // Returning here keeps the dialog open, so pressing Enter again resends e-mail,
            // password and the now-visible code.
            if (r.Need2fa)
            {
                _codeRow.Visible = true;
                _code.Focus();
                _error.Text = "Telefonunuzdaki 6 haneli kodu girin.";
                _error.ForeColor = UiKit.Muted;
                return;
            }

            if (r.MustEnroll2fa)
            {
                // 2FA'yı burada kurdurmuyoruz (QR içeride gösterilmiyor) — panel açılır.
                _error.ForeColor = UiKit.Danger;
                _error.Text = "Firma politikası gereği önce iki adımlı doğrulamayı kurmalısınız. " +
                              "Yönetim paneli tarayıcıda açılıyor; kurduktan sonra tekrar giriş yapın.";
                try
                {
                    // Resolving "/" against the server URI keeps scheme, host and port but drops
                    // any path, so the browser opens the server root.
                    Process.Start(new ProcessStartInfo(new Uri(url, "/").ToString()) { UseShellExecute = true });
                }
                catch { /* panel açılamazsa yalnız mesaj kalır */ }

                return;
            }

            Token = r.Token;
            // Setting DialogResult closes the dialog when it is shown modally.
            DialogResult = DialogResult.OK;
        }
        catch (PocApiException ex)
        {
            _error.ForeColor = UiKit.Danger;
            // Any code starting with server_unreachable gets a readable message; every other error
            // code is shown as it is.
            _error.Text = ex.Code.StartsWith("server_unreachable", StringComparison.Ordinal)
                ? "Sunucuya ulaşılamadı." : ex.Code;
        }
        finally
        {
            // Runs on every path, including the early returns for 2FA and enrollment, so the
            // button is always usable again.
            _ok.Enabled = true;
        }
    }
}
