using PelroTec.Agent;

namespace PelroTec.Operator.Servis;

/// <summary>Bu bilgisayarın bağlantı bilgisi: Bağlantı ID, parola, durum ve bağlı operatörler. Kapatınca
/// gizlenir; tepsiden çıkışta ForceClose kapatır.</summary>
internal sealed class HostWindow : Form
{
    readonly IHostInfo _info;
    readonly Label _id, _password, _state, _operators;
    readonly Button _disconnect;
    bool _force;

    public HostWindow(IHostInfo info)
    {
        _info = info;
        Text = Product.Title(Flavor.Host);
        Icon = Brand.AppIcon ?? Icon;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = UiKit.F(9.5f);
        BackColor = Color.White;
        ForeColor = UiKit.Ink;
        ClientSize = new Size(420, 330);

        var head = new Panel { Dock = DockStyle.Top, Height = 50 };
        head.Paint += (_, e) => { using var b = new SolidBrush(Brand.Orange); e.Graphics.FillRectangle(b, 0, head.Height - 3, head.Width, 3); };
        head.Controls.Add(new Label { Text = "Uzaktan destek için bu bilgileri verin", AutoSize = true, Font = UiKit.F(10.5f, FontStyle.Bold), Location = new Point(16, 14) });

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 12, 18, 0) };
        body.Controls.Add(new Label { Text = "Bağlantı ID", AutoSize = true, Font = UiKit.F(8.5f, FontStyle.Bold), ForeColor = UiKit.Muted, Location = new Point(18, 10) });
        _id = new Label { AutoSize = true, Font = UiKit.F(20f, FontStyle.Bold), Location = new Point(16, 28) };
        body.Controls.Add(new Label { Text = "Parola", AutoSize = true, Font = UiKit.F(8.5f, FontStyle.Bold), ForeColor = UiKit.Muted, Location = new Point(18, 76) });
        _password = new Label { AutoSize = true, Font = new Font("Consolas", 16f, FontStyle.Bold), Location = new Point(16, 94) };
        _state = new Label { AutoSize = true, MaximumSize = new Size(340, 0), Location = new Point(18, 136) };
        _operators = new Label { AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = UiKit.Muted, Location = new Point(18, 160) };
        body.Controls.AddRange(new Control[] { _id, _password, _state, _operators });

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(14, 10, 14, 10) };
        var copy = UiKit.Outline("ID'yi kopyala", UiKit.Line, UiKit.Ink);
        copy.Size = new Size(110, 34);
        copy.Click += (_, _) => { if (_info.ConnectId is { } id) Clipboard.SetText(id); };
        var rotate = UiKit.Outline("Parolayı yenile", UiKit.Line, UiKit.Ink);
        rotate.Size = new Size(120, 34);
        rotate.Click += async (_, _) => await _info.RotatePasswordAsync();
        _disconnect = UiKit.Filled("Bağlantıyı kes", UiKit.Danger);
        _disconnect.Size = new Size(110, 34);
        _disconnect.Click += async (_, _) => await _info.DisconnectAsync();
        bar.Controls.AddRange(new Control[] { copy, rotate, _disconnect });

        Controls.Add(body);
        Controls.Add(bar);
        Controls.Add(head);
        _info.Changed += Refresh;
        FormClosing += (_, e) => { if (!_force && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        Refresh();
    }

    new void Refresh()
    {
        _id.Text = UiKit.FormatId(_info.ConnectId);
        _password.Text = _info.Password ?? "-";
        _state.Text = "● " + (_info.Paused ? "Gelen bağlantılar kapalı" : _info.InSession ? "Bağlı oturum var" : _info.StatusText);
        _state.ForeColor = _info.Ready && !_info.Paused ? UiKit.Ok : UiKit.Muted;
        _operators.Text = _info.Operators.Count > 0 ? "Bağlı: " + string.Join(", ", _info.Operators) : "";
        _disconnect.Enabled = _info.InSession;
    }

    public void ForceClose()
    {
        _force = true;
        _info.Changed -= Refresh;
        Close();
    }
}
