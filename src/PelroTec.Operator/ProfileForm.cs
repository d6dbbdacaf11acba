/*
 * A modal dialog for editing the technician's name, title and profile picture. Picking or removing
 * a picture only updates the avatar preview and sets the staged fields `_newPhoto` and
 * `_removePhoto`. `Save` validates the name, writes or deletes the stored photo, then writes name
 * and title to the shared `OperatorSettings`. It then sets `DialogResult` to OK, which closes the
 * dialog when it is shown modally. The Cancel button and Esc close it without writing anything,
 * and callers can read `PhotoChanged` afterwards to see whether the picture was touched.
 */
using PelroTec.Agent;

namespace PelroTec.Operator;

/// <summary>
/// Teknisyen profili (ad-soyad, unvan + resim).
/// </summary>
sealed class ProfileForm : Form
{
    private readonly OperatorSettings _settings;
    private readonly Avatar _avatar;
    private readonly TextBox _name;
    private readonly TextBox _title;
    private readonly Label _error;
    /// <summary>
    /// Path of a picked file that is waiting for `Save`. Picking clears `_removePhoto` and removing
    /// clears this, so at most one of the two pending actions is ever set.
    /// </summary>
    private string? _newPhoto;
    private bool _removePhoto;

    /// <summary>Resim seçildi ya da kaldırıldı.</summary>
    public bool PhotoChanged => _newPhoto != null || _removePhoto;

    public ProfileForm(OperatorSettings settings)
    {
        _settings = settings;
        Text = "Profilim";
        Icon = Brand.AppIcon ?? Icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.White;
        ClientSize = new Size(380, 420);

        _avatar = new Avatar { Size = new Size(84, 84), Ring = true };
        _avatar.PersonName = settings.Name.Length > 0 ? settings.Name : "?";
        // The stored photo is only loaded for preview. Both staged flags start clear, so saving
        // without touching the picture neither rewrites nor deletes it.
        _avatar.Picture = OperatorSettings.LoadPhoto();

        _name = new TextBox { Dock = DockStyle.Top };
        _name.MaxLength = 80;
        _name.Font = new Font("Segoe UI", 10.5f);
        _name.Text = settings.Name;
        // Live preview: the avatar follows the trimmed text and falls back to "?" when the text is
        // blank, matching the initial value set above.
        _name.TextChanged += (_, _) =>
            _avatar.PersonName = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : "?";

        _title = new TextBox { Dock = DockStyle.Top };
        _title.MaxLength = 60;
        _title.Font = new Font("Segoe UI", 10.5f);
        _title.Text = settings.Title;

        _error = new Label { AutoSize = true, ForeColor = UiKit.Danger, Dock = DockStyle.Top };

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 14, 18, 0) };
        // Top-docked controls stack in reverse of the order they are added. From the top, the
        // result is the photo panel, name caption, name box, title caption, title box, then the
        // error label.
        body.Controls.Add(_error);
        body.Controls.Add(_title);
        body.Controls.Add(Caption("Unvan (müşteriye gösterilir)"));
        body.Controls.Add(_name);
        body.Controls.Add(Caption("Ad Soyad"));

        // Avatar + resim işlemleri.
        var photoPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 104, ColumnCount = 2,
        };
        photoPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
        photoPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _avatar.Margin = new Padding(0, 6, 10, 0);
        photoPanel.Controls.Add(_avatar, 0, 0);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        };
        var pick = UiKit.Outline("Resim seç", UiKit.Line, UiKit.Ink, 9.5f);
        pick.Size = new Size(116, 34);
        pick.Click += (_, _) => PickPhoto();
        var remove = new LinkLabel
        {
            Text = "Resmi kaldır", AutoSize = true, LinkColor = UiKit.Danger,
            Margin = new Padding(3, 6, 3, 2),
        };
        remove.LinkClicked += (_, _) =>
        {
            // This only stages the removal and clears the preview. The stored file is deleted in
            // `Save`, so cancelling the dialog keeps it.
            _removePhoto = true;
            _newPhoto = null;
            _avatar.Picture = null;
        };
        actions.Controls.Add(pick);
        actions.Controls.Add(remove);
        actions.Controls.Add(new Label
        {
            Text = "JPG veya PNG, en fazla 2 MB. Kare kırpılır ve adınızla birlikte gösterilir.",
            AutoSize = true, MaximumSize = new Size(250, 0),
            ForeColor = UiKit.Muted, Font = new Font("Segoe UI", 8.5f),
        });
        photoPanel.Controls.Add(actions, 1, 0);
        body.Controls.Add(photoPanel);

        // Alt çubuk.
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 58,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(14, 10, 14, 10),
        };
        var save = UiKit.Filled("Kaydet", UiKit.Accent, 10f);
        save.Width = 110; save.Height = 36;
        save.Click += (_, _) => Save();
        var cancel = UiKit.Outline("Vazgeç", UiKit.Line, UiKit.Ink, 10f);
        cancel.Width = 100; cancel.Height = 36;
        // Because this button has a `DialogResult`, clicking it closes the modal dialog without
        // running `Save`.
        cancel.DialogResult = DialogResult.Cancel;
        bar.Controls.Add(save);
        bar.Controls.Add(cancel);

        Controls.Add(body);
        Controls.Add(bar);
        // Enter runs `Save` through the save button and Esc acts as Cancel.
        AcceptButton = save;
        CancelButton = cancel;

        UiKit.SoftenInputs(this);
    }

    private static Label Caption(string text) => new()
    {
        Text = text, AutoSize = true, Dock = DockStyle.Top,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        Padding = new Padding(0, 10, 0, 3),
    };

    private void PickPhoto()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Resim (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
            Title = "Profil resmi seç",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The limit is 2 × 1024 × 1024 = 2,097,152 bytes. It is checked before the file is
            // read into memory, and an oversized pick leaves the earlier staged choice intact.
            if (new FileInfo(dialog.FileName).Length > 2 * 1024 * 1024)
            {
                _error.Text = "Resim en fazla 2 MB olabilir.";
                return;
            }
            // Dosya belleğe okunur; Bitmap kopyası alındığı için akış hemen kapatılabilir.
            using var stream = new MemoryStream(File.ReadAllBytes(dialog.FileName));
            using var image = Image.FromStream(stream);
            // `Image.FromStream` needs its stream for the image's lifetime. Copying into a new
            // `Bitmap` is what lets both the stream and the image be disposed when this block
            // ends.
            _avatar.Picture = new Bitmap(image);
            // Only the path is staged, not the decoded bitmap; `Save` passes this path to
            // `SavePhoto`.
            _newPhoto = dialog.FileName;
            _removePhoto = false;
            _error.Text = "";
        }
        catch { _error.Text = "Resim açılamadı."; }
    }

    private void Save()
    {
        string name = _name.Text.Trim();
        // The trimmed name needs at least two characters; for example " A " trims to "A" and is
        // rejected, and focus moves back to the name box.
        if (name.Length < 2)
        {
            _error.Text = "Adınızı girin (müşteriye gösterilir).";
            _name.Focus();
            return;
        }
        try
        {
            // The photo is written before the settings. If this throws, the method returns before
            // name and title are saved, and the dialog stays open with the error shown.
            if (_newPhoto != null) OperatorSettings.SavePhoto(_newPhoto);
            else if (_removePhoto) OperatorSettings.DeletePhoto();
        }
        catch { _error.Text = "Resim kaydedilemedi."; return; }

        _settings.Name = name;
        // The title has no minimum length and may be saved empty.
        _settings.Title = _title.Text.Trim();
        _settings.Save();
        DialogResult = DialogResult.OK;
    }
}
