/*
 * Dialog for adding or editing an address-book computer. When an existing item is given it is
 * prefilled; otherwise the groupId passed in chooses the initial group. The caller reads the
 * entered values from the public properties after the dialog closes with OK. OK stays disabled in
 * effect until the ID has exactly nine digits, and each label/input pair is laid out in a resizing
 * cell built by Cell.
 */
using System.Drawing;
using PelroTec.Agent;
using WinForms = System.Windows.Forms;

namespace PelroTec.Operator;

/// <summary>Defterden bir bilgisayar eklerken/düzenlerken: 9 haneli Connect ID + parola + rumuz + grup + açıklama</summary>
internal sealed class ComputerDialog : WinForms.Form
{
    private readonly WinForms.TextBox _id, _password, _alias, _desc;
    private readonly WinForms.ComboBox _group;
    private readonly WinForms.CheckBox _clear;
    private readonly WinForms.Label _error;
    private readonly List<BookGroup> _groups;

    /// <summary>
    /// Keeps only ASCII digits, so separators in the text box don't count toward the nine-digit
    /// check.
    /// </summary>
    public string ConnectId => new(_id.Text.Where(char.IsAsciiDigit).ToArray());
    /// <summary>
    /// An empty box gives null, which is kept separate from the explicit ClearPassword choice.
    /// </summary>
    public string? Password => _password.Text.Length > 0 ? _password.Text : null;
    public bool ClearPassword => _clear.Checked;
    public string Alias => _alias.Text.Trim();
    public string Description => _desc.Text.Trim();
    /// <summary>
    /// Entry 0 of the combo box is the "no group" choice, so the list index is shifted by one. For
    /// example, selected index 2 maps to _groups[1].
    /// </summary>
    public Guid? GroupId => _group.SelectedIndex > 0 ? _groups[_group.SelectedIndex - 1].Id : null;

    public ComputerDialog(string title, List<BookGroup> groups, ComputerItem? existing, Guid? groupId) {
        _id = new() { Font = new("Segoe UI", 10.5f), MaxLength = 11 };
        _password = new() { Font = new("Segoe UI", 10.5f), UseSystemPasswordChar = true, MaxLength = 100 };
        _alias = new() { Font = new("Segoe UI", 10.5f), MaxLength = 80 };
        _group = new() { DropDownStyle = WinForms.ComboBoxStyle.DropDownList, Font = new("Segoe UI", 10) };
        _desc = new() { Font = new("Segoe UI", 10), Multiline = true, MaxLength = 500, ScrollBars = WinForms.ScrollBars.Vertical };
        _clear = new() { Text = "Kayıtlı parolayı sil", AutoSize = true, Visible = false };
        _error = new() { AutoSize = true, ForeColor = UiKit.Danger, MaximumSize = new(400, 0) };
        _groups = groups;
        Text = title;
        Icon = Brand.AppIcon ?? Icon;
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = WinForms.FormStartPosition.CenterParent;
        AutoScaleMode = WinForms.AutoScaleMode.Dpi;
        Font = new("Segoe UI", 9.5f);
        BackColor = Color.White;
        ClientSize = new(440, 400);

        _group.Items.Add("(grup yok)");
        foreach (var g in groups) {
            _group.Items.Add(g.Name);
        }
        // An existing item's group takes precedence over the passed groupId. An unknown or missing
        // group falls back to "no group".
        var gid = existing?.GroupId ?? groupId;
        var idx = gid is { } ? groups.FindIndex(g => g.Id == gid.Value) : -1;
        _group.SelectedIndex = idx >= 0 ? idx + 1 : 0;
        if (existing is not null) {
            _id.Text = UiKit.FormatId(existing.ConnectId);
            _alias.Text = existing.Alias;
            _desc.Text = existing.Description;
            // The stored password is never shown. A placeholder signals that one exists, and the
            // clear checkbox appears only in that case.
            if (existing.HasPassword) {
                _password.PlaceholderText = "•••••• (kayıtlı; değiştirmek için yazın)";
                _clear.Visible = true;
            }
        }

        var grid = new WinForms.TableLayoutPanel { Dock = WinForms.DockStyle.Top, ColumnCount = 2, Padding = new(18, 14, 18, 0), AutoSize = true };
        grid.ColumnStyles.Add(new(WinForms.SizeType.Percent, 50));
        grid.ColumnStyles.Add(new(WinForms.SizeType.Percent, 50));
        grid.Controls.Add(Cell("Bağlantı ID", _id), 0, 0);
        grid.Controls.Add(Cell("Parola", _password), 1, 0);
        grid.Controls.Add(Cell("Rumuz", _alias), 0, 1);
        grid.Controls.Add(Cell("Grup", _group), 1, 1);
        var descCell = Cell("Açıklama", _desc);
        // Cell sets only the width, so the multi-line height is set here after the cell is built.
        _desc.Height = 64;
        grid.Controls.Add(descCell, 0, 2);
        grid.SetColumnSpan(descCell, 2);
        grid.Controls.Add(_clear, 0, 3);
        grid.SetColumnSpan(_clear, 2);
        var note = new WinForms.Label {
            Text = "💡 Bu kayıt firmanızdaki tüm personel tarafından görülür. Parola şifreli saklanır; bağlanırken otomatik kullanılır.",
            AutoSize = true,
            MaximumSize = new(400, 0),
            ForeColor = UiKit.Muted,
            Margin = new(3, 8, 3, 3),
        };
        grid.Controls.Add(note, 0, 4);
        grid.SetColumnSpan(note, 2);
        grid.Controls.Add(_error, 0, 5);
        grid.SetColumnSpan(_error, 2);

        var buttons = new WinForms.FlowLayoutPanel {
            Dock = WinForms.DockStyle.Bottom,
            Height = 56,
            FlowDirection = WinForms.FlowDirection.RightToLeft,
            Padding = new(14, 10, 14, 10),
        };
        var cancel = UiKit.Outline("İptal", UiKit.Line, UiKit.Ink, 10);
        cancel.Size = new(96, 34);
        cancel.DialogResult = WinForms.DialogResult.Cancel;
        var ok = UiKit.Filled("Tamam", UiKit.Accent, 10);
        ok.Size = new(96, 34);
        // The OK button has no DialogResult of its own, so an invalid ID leaves the form open with
        // the error shown and focus on the ID box.
        ok.Click += (_, _) => {
            if (ConnectId.Length != 9) {
                _error.Text = "Bağlantı ID 9 haneli olmalı.";
                _id.Focus();
                return;
            }
            DialogResult = WinForms.DialogResult.OK;
        };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        AcceptButton = ok;
        CancelButton = cancel;

        Controls.Add(grid);
        Controls.Add(buttons);
        UiKit.SoftenInputs(this);
    }

    /// <summary>
    /// Stacks a label above its input. On resize the input fills the cell width minus 6 pixels, but
    /// never goes below 120 pixels.
    /// </summary>
    private static WinForms.Control Cell(string label, WinForms.Control input) {
        var wrap = new WinForms.FlowLayoutPanel {
            FlowDirection = WinForms.FlowDirection.TopDown,
            WrapContents = false,
            Dock = WinForms.DockStyle.Top,
            AutoSize = true,
            Margin = new(3, 3, 8, 6),
        };
        wrap.Controls.Add(new WinForms.Label { Text = label, AutoSize = true, Margin = new(0, 0, 0, 3) });
        input.Width = 190;
        wrap.Controls.Add(input);
        wrap.Resize += (_, _) => input.Width = Math.Max(120, wrap.ClientSize.Width - 6);
        return wrap;
    }
}
