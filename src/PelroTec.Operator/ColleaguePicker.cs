using PelroTec.Agent;

namespace PelroTec.Operator;

/// <summary>Oturuma davet edilecek ekip arkadaşını seçtirir; çevrimdışı ve zaten oturumda olanlar seçilemez.</summary>
internal sealed class ColleaguePicker : Form
{
    readonly ListBox _list;
    readonly Label _error;
    readonly List<ViewerSession.Colleague> _colleagues;

    public ViewerSession.Colleague? Selected { get; private set; }

    public ColleaguePicker(List<ViewerSession.Colleague> colleagues, string customerName)
    {
        _colleagues = colleagues;
        Text = "Ekrana davet et";
        Icon = Brand.AppIcon ?? Icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.White;
        ForeColor = UiKit.Ink;
        ClientSize = new Size(380, 360);

        var head = new Label
        {
            Text = $"{customerName} oturumuna davet edilecek kişiyi seçin.", Dock = DockStyle.Top,
            Height = 40, Padding = new Padding(14, 12, 14, 0), ForeColor = UiKit.Muted,
        };
        _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10f) };
        foreach (var c in colleagues)
            _list.Items.Add($"{(c.Online ? "●" : "○")} {c.Name}{(c.Title.Length > 0 ? " - " + c.Title : "")}"
                + (c.InRoom ? " (oturumda)" : c.Online ? "" : " (çevrimdışı)"));
        if (colleagues.Count == 0) _list.Items.Add("Davet edilebilecek ekip arkadaşı yok.");
        _error = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = UiKit.Danger, Padding = new Padding(14, 4, 14, 0) };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(14, 10, 14, 10) };
        var invite = UiKit.Filled("Davet et", UiKit.Accent, 10f);
        invite.Size = new Size(110, 34);
        invite.Click += (_, _) => Choose();
        var cancel = UiKit.Outline("İptal", UiKit.Line, UiKit.Ink, 10f);
        cancel.Size = new Size(96, 34);
        cancel.DialogResult = DialogResult.Cancel;
        bar.Controls.Add(invite);
        bar.Controls.Add(cancel);
        _list.DoubleClick += (_, _) => Choose();

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 0, 14, 0) };
        body.Controls.Add(_list);
        Controls.Add(body);
        Controls.Add(_error);
        Controls.Add(bar);
        Controls.Add(head);
        AcceptButton = invite;
        CancelButton = cancel;
    }

    void Choose()
    {
        var i = _list.SelectedIndex;
        if (i < 0 || i >= _colleagues.Count) { _error.Text = "Bir kişi seçin."; return; }
        var c = _colleagues[i];
        if (c.InRoom) { _error.Text = "Bu kişi zaten oturumda."; return; }
        if (!c.Online) { _error.Text = "Bu kişi şu an çevrimdışı."; return; }
        Selected = c;
        DialogResult = DialogResult.OK;
    }
}
