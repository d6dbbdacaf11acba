/*
 * Modal dialog that asks for the password of a connection opened by ID, with an optional
 * caller-supplied error shown under the field. The connect button checks the trimmed entry before
 * it sets DialogResult.OK and closes the form, so a caller that gets OK can read Password and
 * expect a non-empty value. Cancel, or Escape, closes the dialog with DialogResult.Cancel.
 */
using PelroTec.Agent;

namespace PelroTec.Operator;

/// <summary>
/// ID + parola ile açılan bağlantı için parolayı sorar; boşken basılırsa uyarır.
/// </summary>
internal sealed class PasswordDialog : Form
{
    private readonly TextBox _password;
    private readonly Label _error;

    /// <summary>
    /// Because of the trim, input of only spaces counts as empty and the connect check rejects it.
    /// The returned value never has leading or trailing whitespace.
    /// </summary>
    public string Password => _password.Text.Trim();

    public PasswordDialog(string connectId, string? error)
    {
        _password = new TextBox { UseSystemPasswordChar = true, Font = new Font("Consolas", 13F), MaxLength = 40 };
        _error = new Label { AutoSize = true, ForeColor = UiKit.Danger, MaximumSize = new Size(340, 0), Margin = new Padding(0, 6, 0, 0) };

        Text = "Parola";
        Icon = Brand.AppIcon ?? Icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75F);
        BackColor = Color.White;
        ForeColor = UiKit.Ink;
        ClientSize = new Size(380, 268);

        var head = new Panel { Dock = DockStyle.Top, Height = 50 };
        head.Paint += (_, e) =>
        {
            using var brush = new SolidBrush(Brand.Orange);
            // Draws a 3-pixel strip along the bottom edge at each paint, using the header's
            // current width, so the strip follows any resize.
            e.Graphics.FillRectangle(brush, 0, head.Height - 3, head.Width, 3);
        };
        if (Brand.Monogram is { } mark) head.Controls.Add(new PictureBox { Image = mark, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(22, 22), Location = new Point(16, 13) });
        head.Controls.Add(new Label { Text = $"Bağlantı ID {UiKit.FormatId(connectId)}", Font = new Font("Segoe UI", 11F, FontStyle.Bold), AutoSize = true, Location = new Point(46, 13) });

        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20, 14, 20, 0) };
        body.Controls.Add(new Label { Text = "Bu bilgisayar ID ve parola ile bağlantı kabul ediyor. Karşı tarafın ekranında görünen parolayı girin.", AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = UiKit.Muted });
        body.Controls.Add(new Label { Text = "Parola", AutoSize = true, Font = new Font("Segoe UI", 9.75F, FontStyle.Bold), Margin = new Padding(0, 12, 0, 4) });
        var passwordBox = RoundPanel.Wrap(_password, Color.White, UiKit.Line, 40, new Padding(10, 0, 10, 0));
        passwordBox.Width = 340;
        body.Controls.Add(passwordBox);
        // A null error leaves the label blank. The label stays in the layout and takes space
        // either way.
        _error.Text = error ?? "";
        body.Controls.Add(_error);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 10, 16, 12) };
        var connect = UiKit.Filled("Bağlan", UiKit.Accent, 10F);
        connect.Size = new Size(110, 38);
        connect.Click += (_, _) =>
        {
            // Returning without setting DialogResult keeps the modal form open. Enter reaches this
            // same check through AcceptButton.
            if (Password.Length == 0)
            {
                _error.Text = "Parolayı girin.";
                _password.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
        };
        var cancel = UiKit.Outline("İptal", UiKit.Line, UiKit.Ink, 10F);
        cancel.Size = new Size(100, 38);
        cancel.DialogResult = DialogResult.Cancel;
        actions.Controls.Add(connect);
        actions.Controls.Add(cancel);

        AcceptButton = connect;
        CancelButton = cancel;
        // Docking works through the controls from the last added to the first. Adding head and
        // actions after body lets them claim the top and bottom edges first, and the Fill body
        // takes what is left.
        Controls.Add(body);
        Controls.Add(actions);
        Controls.Add(head);
        // Focus is set on Shown because the text box cannot take focus before the form is visible.
        Shown += (_, _) => _password.Focus();
    }
}
