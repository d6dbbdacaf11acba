using PelroTec.Agent;
using PelroTec.Operator.Servis;

namespace PelroTec.Operator;

/// <summary>
/// Operatör ana penceresi: giriş, destek talepleri, adres defteri, ID ile bağlanma, ekip davetleri,
/// profil, bu bilgisayarın bağlantı bilgisi ve açık oturumlar (her biri bir sekmede).
/// </summary>
internal sealed class MainWindow : Form
{
    /// <summary>
    /// The second value of each pair is the hint sent to the session. It is also stored as the menu
    /// item Tag for the checked-state comparison.
    /// </summary>
    static readonly (string Text, string Hint)[] Qualities = [("Otomatik", "auto"), ("Kalite", "quality"), ("Hız", "speed")];

    readonly OperatorSettings _settings = OperatorSettings.Load();
    readonly PocApi _api = new();
    readonly IHostInfo _host;
    readonly System.Windows.Forms.Timer _poll = new() { Interval = 5000 };
    readonly TabControl _tabs;
    readonly TabPage _requestsPage, _bookPage, _invitesPage;
    readonly ListView _requests, _computers, _colleagues, _invites;
    readonly Label _requestInfo, _myId, _status, _idError;
    readonly TreeView _groups;
    readonly TextBox _connectId;
    readonly Avatar _avatar;
    readonly Label _me;
    readonly Button _deleteGroup;
    readonly ImageList _photos = new() { ImageSize = new Size(24, 24), ColorDepth = ColorDepth.Depth32Bit };
    readonly Dictionary<string, string> _passwords = new();
    List<RequestItem> _requestList = new();
    List<BookGroup> _bookGroups = new();
    List<ComputerItem> _bookComputers = new();
    readonly List<UserItem> _users = new();
    List<PocApi.ColleagueInviteItem> _inviteList = new();
    string _hint = "auto";
    /// <summary>
    /// The connect ID last sent with SetMyDeviceAsync. It is cleared when the send fails, so the
    /// next ShowMyComputer sends again, and reset after each sign-in so a new account also receives
    /// it.
    /// </summary>
    string? _deviceSent;
    Font? _waitingFont;
    /// <summary>
    /// _signingIn stops a second login dialog from opening, _polling stops timer ticks overlapping
    /// a poll still awaiting, and _updateChecked limits the automatic update check to one per
    /// process, even across re-sign-ins.
    /// </summary>
    bool _signingIn, _polling, _updateChecked;

    public bool CloseToTray { get; set; }

    /// <summary>
    /// Trimmed name, else e-mail, else "Operatör". Also sent as the operator's name when connecting
    /// and assigning.
    /// </summary>
    string OperatorName => _settings.Name.Trim().Length > 0 ? _settings.Name.Trim() : _settings.Email ?? "Operatör";

    public MainWindow()
    {
        Text = Product.Title(Flavor.Operator);
        Icon = Brand.AppIcon ?? Icon;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.White;
        ForeColor = UiKit.Ink;
        ClientSize = new Size(1180, 740);
        MinimumSize = new Size(900, 560);

        // ---- üst şerit: logo, bu bilgisayar, ID ile bağlan, profil ----
        var head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
        head.Paint += (_, e) => { using var b = new SolidBrush(Brand.Orange); e.Graphics.FillRectangle(b, 0, head.Height - 3, head.Width, 3); };
        if (Brand.Logo is { } logo) head.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(110, 40), Location = new Point(14, 10) });
        else head.Controls.Add(new Label { Text = "PelroTec", Font = UiKit.F(15f, FontStyle.Bold), ForeColor = Brand.Orange, AutoSize = true, Location = new Point(14, 16) });
        _myId = new Label { AutoSize = true, Location = new Point(140, 10), ForeColor = UiKit.Muted, Font = UiKit.F(9f) };
        var rotate = new LinkLabel { Text = "Parolayı yenile", AutoSize = true, Location = new Point(140, 34), LinkColor = UiKit.Accent };
        // The handler reads _host when clicked, after the constructor has assigned it.
        rotate.LinkClicked += async (_, _) => await _host!.RotatePasswordAsync();
        head.Controls.Add(_myId);
        head.Controls.Add(rotate);

        // Input is reduced to 9 digits when connecting, so 11 characters leaves room for two
        // separators.
        _connectId = new TextBox { Font = UiKit.F(11f), MaxLength = 11 };
        var idBox = RoundPanel.Wrap(_connectId, Color.White, UiKit.Line, 34, new Padding(8, 0, 8, 0));
        idBox.Width = 170;
        idBox.Location = new Point(470, 8);
        _connectId.PlaceholderText = "Bağlantı ID";
        var connect = UiKit.Filled("Bağlan", UiKit.Accent);
        connect.Size = new Size(90, 34);
        connect.Location = new Point(648, 8);
        connect.Click += async (_, _) => await ConnectByIdAsync(_connectId.Text, null, null);
        _connectId.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ConnectByIdAsync(_connectId.Text, null, null); } };
        _idError = new Label { AutoSize = true, ForeColor = UiKit.Danger, Location = new Point(470, 44), Font = UiKit.F(8.5f) };
        head.Controls.AddRange(new Control[] { idBox, connect, _idError });

        _avatar = new Avatar { Size = new Size(40, 40), Anchor = AnchorStyles.Top | AnchorStyles.Right, Cursor = Cursors.Hand };
        _me = new Label { AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Font = UiKit.F(9.5f, FontStyle.Bold), Cursor = Cursors.Hand };
        head.Controls.Add(_avatar);
        head.Controls.Add(_me);
        // The avatar and name are placed by hand from the panel width. The name is right-aligned
        // to the avatar by its own width, which ShowMe recomputes after the text changes.
        head.Resize += (_, _) => { _avatar.Location = new Point(head.Width - 56, 10); _me.Location = new Point(head.Width - 66 - _me.Width, 22); };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Profilim", null, async (_, _) => await EditProfileAsync());
        menu.Items.Add("Güncellemeleri denetle", null, async (_, _) => await CheckUpdateAsync(true));
        menu.Items.Add("Bu bilgisayara kur", null, (_, _) => Product.RunElevated("--setup"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Çıkış yap", null, async (_, _) => await SignOutAsync());
        _avatar.Click += (_, _) => menu.Show(_avatar, new Point(0, _avatar.Height));
        _me.Click += (_, _) => menu.Show(_me, new Point(0, _me.Height));

        _status = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = UiKit.Muted, BackColor = UiKit.Panel, Padding = new Padding(10, 4, 10, 0) };

        // ---- sekmeler ----
        _tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 5) };
        _requestsPage = new TabPage("Destek talepleri") { BackColor = Color.White };
        _bookPage = new TabPage("Adres defteri") { BackColor = Color.White };
        _invitesPage = new TabPage("Ekip davetleri") { BackColor = Color.White };
        _tabs.TabPages.AddRange(new[] { _requestsPage, _bookPage, _invitesPage });

        // talepler
        _requests = List(("No", 60), ("Ad Soyad", 170), ("Konu", 260), ("Grup", 150), ("Zaman", 110), ("Durum", 220));
        _requestInfo = new Label { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(8), BackColor = UiKit.Panel };
        _requests.SelectedIndexChanged += (_, _) => ShowRequest();
        _requests.DoubleClick += async (_, _) => await ConnectRequestAsync();
        // Docked controls added later are laid out first, so the bar added last takes the top edge
        // and the list fills the rest.
        _requestsPage.Controls.Add(_requests);
        _requestsPage.Controls.Add(_requestInfo);
        _requestsPage.Controls.Add(Bar(
            Act("Bağlan", async () => await ConnectRequestAsync(), true),
            Act("Üstlen", async () => await RequestActionAsync(r => _api.AssignAsync(r.Id, OperatorName))),
            Act("Listeden gizle", async () => await RequestActionAsync(r => _api.HideAsync(r.Id))),
            Act("Yenile", async () => { try { await RefreshRequestsAsync(); } catch (Exception ex) { await HandleAsync(ex); } })));

        // adres defteri
        _groups = new TreeView { Dock = DockStyle.Left, Width = 220, BorderStyle = BorderStyle.None, HideSelection = false, Font = UiKit.F(10f) };
        _groups.AfterSelect += (_, _) => ShowComputers();
        _computers = List(("Rumuz", 200), ("Bağlantı ID", 110), ("Açıklama", 260), ("Durum", 90), ("Güncelleyen", 140));
        _computers.DoubleClick += async (_, _) => await ConnectComputerAsync();
        _colleagues = List(("Ekip arkadaşı", 220), ("Unvan", 160), ("Bağlantı ID", 110), ("Durum", 90));
        _colleagues.SmallImageList = _photos;
        _colleagues.Visible = false;
        _colleagues.DoubleClick += async (_, _) => await ConnectColleagueAsync();
        // Kept as a field so RefreshBookAsync can show it only when CanDeleteGroups allows.
        _deleteGroup = Act("Grubu sil", DeleteGroupAsync);
        _deleteGroup.ForeColor = UiKit.Danger;
        var bookBody = new Panel { Dock = DockStyle.Fill };
        bookBody.Controls.Add(_computers);
        // Both lists share the panel. ShowComputers keeps exactly one of them visible.
        bookBody.Controls.Add(_colleagues);
        _bookPage.Controls.Add(bookBody);
        _bookPage.Controls.Add(_groups);
        _bookPage.Controls.Add(Bar(
            Act("Bağlan", async () => { if (_colleagues.Visible) await ConnectColleagueAsync(); else await ConnectComputerAsync(); }, true),
            Act("Bilgisayar ekle", async () => await EditComputerAsync(null)),
            Act("Düzenle", async () => { if (SelectedComputer is { } c) await EditComputerAsync(c); else _status.Text = "Bir bilgisayar seçin."; }),
            Act("Sil", async () => await DeleteComputerAsync()),
            Act("Grup ekle", async () => await AddGroupAsync()),
            Act("Grubu yeniden adlandır", async () => await RenameGroupAsync()),
            _deleteGroup));

        // ekip davetleri
        _invites = List(("Davet eden", 200), ("Müşteri", 220), ("Son", 100));
        _invitesPage.Controls.Add(_invites);
        _invitesPage.Controls.Add(Bar(
            Act("Kabul et", async () => await AnswerInviteAsync(true), true),
            Act("Reddet", async () => await AnswerInviteAsync(false))));

        // Same docking order: the header docks first, then the status strip, and the tabs fill
        // what remains.
        Controls.Add(_tabs);
        Controls.Add(_status);
        Controls.Add(head);

        // Servisiyle kurulu kopyada bu bilgisayar servisin ajanıdır (borudan); kurulu değilse süreç içinde açılır.
        _host = Product.ServiceRegistered ? new HostPipeClient(this)
            : new HostService(this, _settings, () => _api.Server, () => _api.LoggedIn ? _api.Token : null);
        _host.Changed += ShowMyComputer;
        SessionHost.ShowMain = () => { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); };
        _poll.Tick += async (_, _) => await PollAsync();
        _tabs.SelectedIndexChanged += (_, _) => OnTabChanged();
        Activated += (_, _) => Current?.OnWindowActivated();
        Shown += async (_, _) => await StartAsync();
        FormClosing += OnClosing;
        // Before sign-in this shows the host status text instead of an ID.
        ShowMyComputer();
    }

    // ------------------------------------------------------------ giriş

    async Task StartAsync()
    {
        AppUpdate.CleanupOld();
        _api.Server = PocApi.ParseServer(_settings.Server);
        _api.Token = _settings.GetToken() ?? "";
        // Without a stored token, a cancelled login closes the app for good; CloseToTray is
        // cleared so OnClosing does not just hide it.
        if (!_api.LoggedIn && !SignIn(null)) { CloseToTray = false; Close(); return; }
        await AfterSignInAsync();
    }

    /// <summary>Giriş penceresi; iptal edilirse false.</summary>
    bool SignIn(string? note)
    {
        if (_signingIn) return false;
        _signingIn = true;
        try
        {
            using var login = new LoginForm(_api, _settings.Server, _settings.Email ?? "", note);
            // The login dialog gets this window as owner only when it is visible.
            if (login.ShowDialog(this.Visible ? this : null) != DialogResult.OK || login.Token is null) return false;
            _api.Token = login.Token;
            _settings.Server = _api.Server!.ToString().TrimEnd('/');
            _settings.Email = login.Email;
            _settings.SetToken(login.Token);
            _settings.Save();
            return true;
        }
        finally { _signingIn = false; }
    }

    async Task AfterSignInAsync()
    {
        try
        {
            var me = await _api.MeAsync();
            // An empty server name does not overwrite a locally set name. The title is always
            // taken from the server.
            if (me.FullName.Length > 0) _settings.Name = me.FullName;
            _settings.Title = me.Title;
            _settings.Save();
            // The locally saved photo is used only when the server returns none. Server bytes that
            // fail to decode leave the avatar empty.
            _avatar.Picture = await _api.PhotoAsync() is { } png ? ToImage(png) : OperatorSettings.LoadPhoto();
            _status.Text = $"{me.FirmName} · {me.Email}";
        }
        catch (Exception ex) { await HandleAsync(ex); return; }
        ShowMe();
        _deviceSent = null;
        ShowMyComputer();
        // Only the in-process host is opened here, without awaiting. The pipe client needs no
        // open.
        _ = (_host as HostService)?.OpenAsync();
        _poll.Start();
        // Poll at once instead of waiting for the first 5-second tick.
        await PollAsync();
        await RefreshBookAsync();
        if (!_updateChecked) { _updateChecked = true; await CheckUpdateAsync(false); }
    }

    async Task SignOutAsync()
    {
        // Stop the timer before logging out so a tick cannot run with the token being cleared.
        _poll.Stop();
        await _api.LogoutAsync();
        _settings.SetToken(null);
        _settings.Save();
        _requests.Items.Clear();
        _computers.Items.Clear();
        _colleagues.Items.Clear();
        _invites.Items.Clear();
        _status.Text = "Çıkış yapıldı.";
        if (SignIn(null)) await AfterSignInAsync();
        else { CloseToTray = false; Close(); }
    }

    /// <summary>Oturum düşmüşse yeniden girişe yönlendirir; diğer hataları gösterir. Ele alındıysa true.</summary>
    async Task<bool> HandleAsync(Exception ex)
    {
        if (ex is PocApiException { Code: "unauthenticated" })
        {
            // Another unauthenticated error can arrive while the login dialog is open. Opening a
            // second one would fail anyway, because SignIn returns false while _signingIn is set.
            if (_signingIn) return true;   // giriş penceresi zaten açık: oradaki giriş bu isteği de karşılar
            // Stop polling and drop the stored token first, so ticks during the dialog do not fire
            // more unauthenticated requests.
            _poll.Stop();
            _settings.SetToken(null);
            _settings.Save();
            _api.Token = "";
            // When re-login is cancelled the app exits fully instead of hiding to the tray.
            if (SignIn("Oturumunuzun süresi doldu; yeniden giriş yapın.")) await AfterSignInAsync();
            else { CloseToTray = false; Close(); }
            return true;
        }
        _status.Text = PocApi.Describe(ex);
        return true;
    }

    void ShowMe()
    {
        _me.Text = OperatorName + (_settings.Title.Length > 0 ? " · " + _settings.Title : "");
        _avatar.PersonName = OperatorName;
        _me.Location = new Point(_avatar.Left - 10 - _me.Width, 22);
    }

    static Image? ToImage(byte[] png)
    {
        // Image.FromStream needs its stream for the image's lifetime, so a Bitmap copy is returned
        // and the stream can be disposed. Any decode failure gives null.
        try { using var ms = new MemoryStream(png); using var img = Image.FromStream(ms); return new Bitmap(img); }
        catch { return null; }
    }

    // ------------------------------------------------------------ bu bilgisayar

    void ShowMyComputer()
    {
        var id = _host?.ConnectId;
        _myId.Text = id == null
            ? "Bu bilgisayar: " + (_host?.StatusText ?? "")
            : $"Bu bilgisayar  ID {UiKit.FormatId(id)}   Parola {_host!.Password}" + (_host.InSession ? "   · bağlı oturum var" : "");
        if (id != null && _api.LoggedIn && _deviceSent != id)
        {
            _deviceSent = id;
            // The continuation only resets the field and touches no controls, so it can run on the
            // default scheduler.
            _ = _api.SetMyDeviceAsync(id).ContinueWith(t => { if (t.Exception != null) _deviceSent = null; }, TaskScheduler.Default);
        }
    }

    // ------------------------------------------------------------ yenileme

    async Task PollAsync()
    {
        if (_polling || !_api.LoggedIn) return;
        _polling = true;
        try
        {
            await RefreshRequestsAsync();
            var invites = await _api.ColleagueInvitesAsync();
            // Compares invite Ids in order and also the row count, because sign-out clears the
            // rows but keeps _inviteList; the count check still forces a rebuild then. When
            // nothing changed the rows are left alone, so the selection survives the 5-second
            // poll.
            if (invites.Select(i => i.Id).SequenceEqual(_inviteList.Select(i => i.Id)) == false || _invites.Items.Count != invites.Count)
            {
                _inviteList = invites;
                _invites.Items.Clear();
                foreach (var i in invites)
                    _invites.Items.Add(new ListViewItem(new[] { i.FromName + (i.FromTitle.Length > 0 ? " · " + i.FromTitle : ""), i.CustomerName, i.ExpiresAt.LocalDateTime.ToString("HH:mm:ss") }));
                _invitesPage.Text = invites.Count > 0 ? $"Ekip davetleri ({invites.Count})" : "Ekip davetleri";
                if (invites.Count > 0) _status.Text = $"{invites[0].FromName} sizi {invites[0].CustomerName} oturumuna davet ediyor.";
            }
            // The address book is refreshed by the poll only while its tab is shown.
            if (_tabs.SelectedTab == _bookPage) await RefreshBookAsync();
        }
        catch (Exception ex) { await HandleAsync(ex); }
        finally { _polling = false; }
    }

    async Task RefreshRequestsAsync()
    {
        var list = await _api.ListAsync();
        // Remember the selected request by Id before the list is replaced, because Selected maps a
        // row index into _requestList and the indexes change with the new order.
        var selected = Selected(_requests, _requestList)?.Id;
        // Open requests sort before closed ones (false before true), newest first within each.
        // Rows are added in this order, so row index equals list index, which Selected relies on.
        _requestList = list.OrderBy(r => r.Closed).ThenByDescending(r => r.CreatedAt).ToList();
        _requests.BeginUpdate();
        _requests.Items.Clear();
        foreach (var r in _requestList)
        {
            // Precedence: closed, then active, then waiting, else assigned.
            var state = r.Closed ? "Kapandı" : r.Active ? $"Görüşülüyor ({r.OperatorCount} operatör)" : r.Waiting ? "Bekliyor" : "Atandı";
            if (!string.IsNullOrEmpty(r.AssignedTo)) state += " · " + r.AssignedTo;
            if (r.CustomerOnline) state += " · müşteri çevrimiçi";
            var item = new ListViewItem(new[] { r.No, r.FullName, r.Subject, r.Group, r.CreatedAt.LocalDateTime.ToString("dd.MM HH:mm"), state });
            // One bold font is created once and shared by all waiting rows.
            if (r.Waiting) item.Font = _waitingFont ??= new Font(_requests.Font, FontStyle.Bold);
            if (r.Closed) item.ForeColor = UiKit.Muted;
            _requests.Items.Add(item);
            if (r.Id == selected) item.Selected = true;
        }
        _requests.EndUpdate();
        // Counts waiting requests, e.g. 3 waiting gives "Destek talepleri (3)". With none, the
        // plain title is shown.
        _requestsPage.Text = _requestList.Count(r => r.Waiting) is > 0 and var n ? $"Destek talepleri ({n})" : "Destek talepleri";
        ShowRequest();
    }

    void ShowRequest()
    {
        var r = Selected(_requests, _requestList);
        _requestInfo.Text = r == null ? "Bir talep seçin."
            : $"{r.No} · {r.FullName} · {r.Subject}\n" + string.Join("   ", r.Fields.Select(f => f.Key + ": " + f.Value))
              + (r.ConnectId.Length > 0 ? $"\nBağlantı ID {UiKit.FormatId(r.ConnectId)}" : "");
    }

    async Task RequestActionAsync(Func<RequestItem, Task> action)
    {
        if (Selected(_requests, _requestList) is not { } r) { _status.Text = "Bir talep seçin."; return; }
        try { await action(r); await RefreshRequestsAsync(); }
        catch (Exception ex) { await HandleAsync(ex); }
    }

    async Task ConnectRequestAsync()
    {
        if (Selected(_requests, _requestList) is not { } r) { _status.Text = "Bir talep seçin."; return; }
        try
        {
            var c = await _api.ConnectAsync(r.Id, OperatorName);
            // Tells the operator only when someone else owns the request and this connect just
            // joins it.
            if (!c.BecameOwner && c.AssignedTo is { Length: > 0 } who && who != OperatorName) _status.Text = $"Talep {who} üzerinde; oturuma katılıyorsunuz.";
            // An empty ConnectId is passed as null, so a host restart in this session closes the
            // tab without reconnecting.
            OpenSession(c.Invite, r.FullName, $"Talep {r.No} · {r.Subject}", r.ConnectId.Length > 0 ? r.ConnectId : null);
            await RefreshRequestsAsync();
        }
        catch (Exception ex) { await HandleAsync(ex); }
    }

    // ------------------------------------------------------------ adres defteri

    async Task RefreshBookAsync()
    {
        if (!_api.LoggedIn) return;
        try
        {
            (_bookGroups, _bookComputers) = await _api.BookAsync(_users);
        }
        catch (Exception ex) { await HandleAsync(ex); return; }
        _deleteGroup.Visible = _api.CanDeleteGroups;
        // The tree is rebuilt from scratch, so the selected node's Tag ("all", a group Guid or
        // "team") and the selected row Id are captured first. The node is restored by Tag, and if
        // its group is gone the first node is used.
        var selected = _groups.SelectedNode?.Tag;
        var row = SelectedRow;
        _groups.BeginUpdate();
        _groups.Nodes.Clear();
        _groups.Nodes.Add(new TreeNode($"Tüm bilgisayarlar ({_bookComputers.Count})") { Tag = "all" });
        foreach (var g in _bookGroups)
            _groups.Nodes.Add(new TreeNode($"{g.Name} ({_bookComputers.Count(c => c.GroupId == g.Id)})") { Tag = g.Id });
        _groups.Nodes.Add(new TreeNode($"Ekip arkadaşları ({_users.Count(u => !u.IsMe)})") { Tag = "team" });
        _groups.SelectedNode = _groups.Nodes.Cast<TreeNode>().FirstOrDefault(n => Equals(n.Tag, selected)) ?? _groups.Nodes[0];
        _groups.EndUpdate();
        ShowComputers(row);
        // Photos are fetched one by one and cached under the user Id string, the same key used as
        // ImageKey in ShowComputers. A user whose photo fails to load is tried again on the next
        // refresh. An already cached photo is never fetched again.
        foreach (var u in _users.Where(u => u.HasPhoto && !_photos.Images.ContainsKey(u.Id.ToString())))
            if (await _api.UserPhotoAsync(u.Id) is { } png && ToImage(png) is { } img) { _photos.Images.Add(u.Id.ToString(), img); ShowComputers(); }
    }

    /// <summary>
    /// kept is the Id to reselect after the rows are rebuilt. Null means the row currently selected
    /// in the visible list.
    /// </summary>
    void ShowComputers(Guid? kept = null)
    {
        var tag = _groups.SelectedNode?.Tag;
        var team = Equals(tag, "team");
        kept ??= SelectedRow;
        _colleagues.Visible = team;
        _computers.Visible = !team;
        if (team)
        {
            _colleagues.Items.Clear();
            foreach (var u in _users.Where(u => !u.IsMe))
                _colleagues.Items.Add(new ListViewItem(new[] { u.FullName, u.Title, UiKit.FormatId(u.ConnectId), u.Online ? "Çevrimiçi" : "Çevrimdışı" })
                    { ImageKey = u.Id.ToString(), ForeColor = u.Online ? UiKit.Ink : UiKit.Muted, Tag = u }).Selected = u.Id == kept;
            return;
        }
        // A non-Guid tag ("all") shows every computer.
        var list = tag is Guid g ? _bookComputers.Where(c => c.GroupId == g) : _bookComputers;
        _computers.Items.Clear();
        foreach (var c in list)
            _computers.Items.Add(new ListViewItem(new[] { c.Alias.Length > 0 ? c.Alias : UiKit.FormatId(c.ConnectId), UiKit.FormatId(c.ConnectId), c.Description, c.Online ? "Çevrimiçi" : "Çevrimdışı", c.UpdatedBy ?? "" })
                { ForeColor = c.Online ? UiKit.Ink : UiKit.Muted, Tag = c }).Selected = c.Id == kept;
    }

    /// <summary>Görünen listede seçili bilgisayarın ya da ekip arkadaşının Id'si.</summary>
    Guid? SelectedRow => (Equals(_groups.SelectedNode?.Tag, "team") ? _colleagues : _computers).SelectedItems.Cast<ListViewItem>().Select(i => (i.Tag as ComputerItem)?.Id ?? (i.Tag as UserItem)?.Id).FirstOrDefault();

    Guid? SelectedGroup => _groups.SelectedNode?.Tag is Guid g ? g : null;

    /// <summary>
    /// Null while the team list is shown, so computer actions never act on a hidden selection.
    /// </summary>
    ComputerItem? SelectedComputer => _computers.Visible && _computers.SelectedItems.Count > 0 ? _computers.SelectedItems[0].Tag as ComputerItem : null;

    async Task EditComputerAsync(ComputerItem? existing)
    {
        using var dlg = new ComputerDialog(existing == null ? "Bilgisayar ekle" : "Bilgisayarı düzenle", _bookGroups, existing, SelectedGroup);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            await _api.SaveComputerAsync(existing?.Id, dlg.GroupId, dlg.ConnectId, dlg.Password, dlg.ClearPassword, dlg.Alias, dlg.Description);
            _status.Text = (dlg.Alias.Length > 0 ? dlg.Alias : UiKit.FormatId(dlg.ConnectId)) + " kaydedildi.";
            await RefreshBookAsync();
        }
        catch (Exception ex) { await HandleAsync(ex); }
    }

    async Task DeleteComputerAsync()
    {
        if (SelectedComputer is not { } c) { _status.Text = "Bir bilgisayar seçin."; return; }
        if (MessageBox.Show(this, $"{(c.Alias.Length > 0 ? c.Alias : UiKit.FormatId(c.ConnectId))} adres defterinden silinsin mi?", "Bilgisayarı sil",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { await _api.DeleteComputerAsync(c.Id); await RefreshBookAsync(); }
        catch (Exception ex) { await HandleAsync(ex); }
    }

    async Task AddGroupAsync()
    {
        if (Ask("Grup ekle", "Grubun adı", "") is not { } name) return;
        try { await _api.AddGroupAsync(name); await RefreshBookAsync(); }
        catch (Exception ex) { await HandleAsync(ex); }
    }

    async Task RenameGroupAsync()
    {
        if (SelectedGroup is not { } id) { _status.Text = "Bir grup seçin."; return; }
        if (Ask("Grubu yeniden adlandır", "Yeni ad", _bookGroups.First(g => g.Id == id).Name) is not { } name) return;
        try { await _api.RenameGroupAsync(id, name); await RefreshBookAsync(); }
        catch (Exception ex) { await HandleAsync(ex); }
    }

    async Task DeleteGroupAsync()
    {
        if (SelectedGroup is not { } id) { _status.Text = "Bir grup seçin."; return; }
        var name = _bookGroups.First(g => g.Id == id).Name;
        if (MessageBox.Show(this, $"\"{name}\" grubu silinsin mi? İçindeki bilgisayarlar grupsuz kalır.", "Grubu sil",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { await _api.DeleteGroupAsync(id); await RefreshBookAsync(); }
        catch (Exception ex) { await HandleAsync(ex); }
    }

    async Task ConnectComputerAsync()
    {
        if (SelectedComputer is not { } c) { _status.Text = "Bir bilgisayar seçin."; return; }
        string? password = null;
        try { if (c.HasPassword) password = await _api.ComputerPasswordAsync(c.Id); }
        catch (Exception ex) { await HandleAsync(ex); return; }
        await ConnectByIdAsync(c.ConnectId, password, c.Alias.Length > 0 ? c.Alias : null);
    }

    async Task ConnectColleagueAsync()
    {
        if (_colleagues.SelectedItems.Count == 0 || _colleagues.SelectedItems[0].Tag is not UserItem u) { _status.Text = "Bir ekip arkadaşı seçin."; return; }
        if (u.ConnectId is not { Length: > 0 } id) { _status.Text = $"{u.FullName} bilgisayarını henüz tanıtmamış."; return; }
        await ConnectByIdAsync(id, null, u.FullName);
    }

    /// <summary>Basit metin sorusu; boş ya da iptalse null.</summary>
    string? Ask(string title, string label, string value)
    {
        using var f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(360, 150), BackColor = Color.White, Font = Font };
        var box = new TextBox { Text = value, Location = new Point(16, 40), Width = 328, Font = UiKit.F(10.5f), MaxLength = 80 };
        var error = new Label { AutoSize = true, ForeColor = UiKit.Danger, Location = new Point(16, 72) };
        var ok = UiKit.Filled("Tamam", UiKit.Accent);
        ok.SetBounds(248, 104, 96, 32);
        var cancel = UiKit.Outline("İptal", UiKit.Line, UiKit.Ink);
        cancel.SetBounds(144, 104, 96, 32);
        cancel.DialogResult = DialogResult.Cancel;
        // Empty or whitespace-only input keeps the dialog open. Enter goes through this handler
        // via AcceptButton.
        ok.Click += (_, _) => { if (box.Text.Trim().Length == 0) { error.Text = "Adı girin."; box.Focus(); } else f.DialogResult = DialogResult.OK; };
        f.Controls.AddRange(new Control[] { new Label { Text = label, AutoSize = true, Location = new Point(16, 16), Font = UiKit.F(9.5f, FontStyle.Bold) }, box, error, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        return f.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
    }

    // ------------------------------------------------------------ bağlanma

    /// <summary>ID ile bağlanır; parola istenir ya da hatalıysa PasswordDialog sorar ve yeniden dener.</summary>
    async Task ConnectByIdAsync(string text, string? password, string? name)
    {
        // Only ASCII digits are kept, e.g. "123 456-789" becomes "123456789", which must be
        // exactly 9 long.
        var id = new string(text.Where(char.IsAsciiDigit).ToArray());
        _idError.Text = "";
        if (id.Length != 9) { _idError.Text = "Bağlantı ID 9 haneli olmalı."; _connectId.Focus(); return; }
        // An explicitly given password wins. Otherwise the one remembered from the last successful
        // connect to this ID is tried.
        password ??= _passwords.TryGetValue(id, out var known) ? known : null;
        // Loops until the connect succeeds, the password dialog is cancelled, or a different error
        // ends it.
        while (true)
        {
            try
            {
                var c = await _api.ConnectByIdAsync(id, OperatorName, password);
                // A password is remembered only after the server accepted it, so ReconnectAsync
                // can reuse it.
                if (password != null) _passwords[id] = password;
                OpenSession(c.Invite, name ?? UiKit.FormatId(id), "ID " + UiKit.FormatId(id), id);
                _connectId.Clear();
                return;
            }
            catch (PocApiException ex) when (ex.Code == "password_invalid")
            {
                // No error text is shown when no password was sent yet, so the first prompt is a
                // plain request. The error text appears only after a rejected password.
                using var dlg = new PasswordDialog(id, password == null ? null : PocApi.Describe(ex));
                // Forget the rejected password so it is not retried automatically.
                _passwords.Remove(id);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                password = dlg.Password;
            }
            catch (Exception ex)
            {
                if (ex is PocApiException { Code: "unauthenticated" }) { await HandleAsync(ex); return; }
                _idError.Text = PocApi.Describe(ex);
                MessageBox.Show(this, PocApi.Describe(ex), "Bağlan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
    }

    async Task AnswerInviteAsync(bool accept)
    {
        // The index is checked against the cached list, which may be shorter than the rows.
        if (_invites.SelectedIndices.Count == 0 || _invites.SelectedIndices[0] >= _inviteList.Count) { _status.Text = "Bir davet seçin."; return; }
        var i = _inviteList[_invites.SelectedIndices[0]];
        try
        {
            var invite = await _api.AnswerColleagueInviteAsync(i.Id, accept);
            if (invite != null) OpenSession(invite, i.CustomerName, $"{i.FromName} davet etti", null);
            // Emptying the cached list makes the next poll's comparison fail, so the invite rows
            // are rebuilt even if the server returns the same Ids.
            _inviteList = new();
            await PollAsync();
        }
        catch (Exception ex) { await HandleAsync(ex); }
    }

    // ------------------------------------------------------------ oturumlar

    SessionView? Current => _tabs.SelectedTab?.Tag as SessionView;

    void OpenSession(string invite, string customerName, string subtitle, string? connectId)
    {
        // New sessions start with the last quality chosen in any session, because _hint is shared
        // by all tabs.
        var view = new SessionView(_api.Server!, invite, OperatorName, customerName, subtitle, new ViewerPrefs(_hint, 0))
            { Dock = DockStyle.Fill, ConnectId = connectId };
        var page = new TabPage(customerName) { Tag = view, BackColor = Color.White };
        var bar = SessionBar(view, page);
        page.Controls.Add(view);
        page.Controls.Add(bar);
        view.Changed += v => { page.Text = $"{v.CustomerName} · {v.StateText}"; UpdateBar(v, bar); };
        view.MonitorsUpdated += v => UpdateBar(v, bar);
        // Fire-and-forget, because the reconnect runs for up to a minute and the event handler
        // cannot wait for it.
        view.HostRestarted += v => _ = ReconnectAsync(v, page);
        _tabs.TabPages.Add(page);
        _tabs.SelectedTab = page;
        OnTabChanged();
    }

    /// <summary>
    /// The old tab is closed first. A session without a connect ID cannot be rebuilt. Otherwise it
    /// tries 12 times at 5 s intervals, about one minute. "not_found" means the machine is not back
    /// yet and the loop keeps waiting. A rejected password hands over to the interactive flow. Any
    /// other error stops.
    /// </summary>
    async Task ReconnectAsync(SessionView old, TabPage page)
    {
        var id = old.ConnectId;
        await CloseSessionAsync(old, page);
        if (id == null) return;
        _status.Text = "Bilgisayar yeniden başladı; yeniden bağlanılıyor...";
        for (var attempt = 0; attempt < 12; attempt++)
        {
            await Task.Delay(5000);
            try
            {
                var c = await _api.ConnectByIdAsync(id, OperatorName, _passwords.TryGetValue(id, out var p) ? p : null);
                OpenSession(c.Invite, old.CustomerName, old.Subtitle, id);
                return;
            }
            catch (PocApiException ex) when (ex.Code == "not_found") { }
            catch (PocApiException ex) when (ex.Code == "password_invalid") { await ConnectByIdAsync(id, null, old.CustomerName); return; }
            catch (Exception ex) { await HandleAsync(ex); return; }
        }
        _status.Text = "Bilgisayar geri gelmedi.";
    }

    async Task CloseSessionAsync(SessionView view, TabPage page)
    {
        // Leave the session before its view is disposed.
        await view.LeaveAsync();
        // Switch to the first tab before removing the page. The resulting SelectedIndexChanged
        // updates IsCurrent and focus.
        if (_tabs.SelectedTab == page) _tabs.SelectedIndex = 0;
        _tabs.TabPages.Remove(page);
        view.Dispose();
        page.Dispose();
    }

    void OnTabChanged()
    {
        foreach (TabPage p in _tabs.TabPages)
            if (p.Tag is SessionView v) v.IsCurrent = p == _tabs.SelectedTab;
        Current?.FocusView();
        if (_tabs.SelectedTab == _bookPage) _ = RefreshBookAsync();
    }

    ToolStrip SessionBar(SessionView v, TabPage page)
    {
        var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, BackColor = UiKit.Panel, Padding = new Padding(6, 2, 6, 2), RenderMode = ToolStripRenderMode.System };
        // UpdateBar finds items by Name ("fit", "quality", "monitors", "keys", "block", "side",
        // "chat", "sas"), and the indexer's result is dereferenced with !, so renaming one of them
        // breaks UpdateBar.
        var fit = new ToolStripButton("1:1") { Name = "fit", ToolTipText = "Sığdır / gerçek boyut" };
        fit.Click += (_, _) => v.SetFit(!v.Fit);
        var quality = new ToolStripDropDownButton("Görüntü") { Name = "quality" };
        foreach (var (text, hint) in Qualities)
            quality.DropDownItems.Add(new ToolStripMenuItem(text, null, async (_, _) => { _hint = hint; await v.SetHintAsync(hint); }) { Tag = hint });
        var monitors = new ToolStripDropDownButton("Ekran") { Name = "monitors", Enabled = false };
        var keys = new ToolStripDropDownButton("Tuşlar") { Name = "keys" };
        keys.DropDownItems.Add(new ToolStripMenuItem("Ctrl + Alt + Del", null, (_, _) => v.SendSas()) { Name = "sas" });
        foreach (var (text, codes) in new[]
        {
            ("Windows", new[] { "MetaLeft" }), ("Alt + Tab", new[] { "AltLeft", "Tab" }), ("Alt + F4", new[] { "AltLeft", "F4" }),
            ("Ctrl + Shift + Esc", new[] { "ControlLeft", "ShiftLeft", "Escape" }), ("Windows + R", new[] { "MetaLeft", "KeyR" }),
            ("Windows + L", new[] { "MetaLeft", "KeyL" }),
        })
            keys.DropDownItems.Add(text, null, (_, _) => v.SendCombo(codes));
        var block = new ToolStripButton("Klavye/fareyi kilitle") { Name = "block" };
        block.Click += (_, _) => v.ToggleInputBlock();
        var more = new ToolStripDropDownButton("Diğer");
        more.DropDownItems.Add("Ekranı yenile", null, (_, _) => v.RefreshScreen());
        more.DropDownItems.Add("Yeniden bağlan", null, (_, _) => v.Retry());
        more.DropDownItems.Add("Ekran görüntüsü kaydet", null, (_, _) => v.SaveScreenshot());
        more.DropDownItems.Add("Ölçüm ve kaydı kopyala", null, (_, _) => v.CopyLog());
        more.DropDownItems.Add("Davet bağlantısı", null, async (_, _) => await v.InviteAsync());
        more.DropDownItems.Add("Ekip arkadaşını ekrana davet et", null, async (_, _) => await v.InviteColleagueAsync());
        more.DropDownItems.Add(new ToolStripSeparator());
        more.DropDownItems.Add("Desteği herkes için bitir", null, async (_, _) => await v.EndForAllAsync());
        var leave = new ToolStripButton("Ayrıl") { Alignment = ToolStripItemAlignment.Right, ForeColor = UiKit.Danger };
        leave.Click += async (_, _) => await CloseSessionAsync(v, page);
        var side = new ToolStripButton("Ayrıntılar") { Alignment = ToolStripItemAlignment.Right, Name = "side" };
        side.Click += (_, _) => v.SidePanelVisible = !v.SidePanelVisible;
        var chat = new ToolStripButton("Sohbet") { Alignment = ToolStripItemAlignment.Right, Name = "chat" };
        chat.Click += (_, _) => v.ChatVisible = !v.ChatVisible;
        var clip = new ToolStripButton("Panoyu gönder") { ToolTipText = "Bu bilgisayarın panosundaki metni karşıya gönderir" };
        clip.Click += (_, _) => v.PushClipboard();
        bar.Items.AddRange(new ToolStripItem[]
        {
            new ToolStripLabel(v.Subtitle) { ForeColor = UiKit.Muted }, new ToolStripSeparator(), fit, quality, monitors,
            keys, block, clip, more, leave, side, chat,
        });
        UpdateBar(v, bar);
        return bar;
    }

    void UpdateBar(SessionView v, ToolStrip bar)
    {
        // The button shows the mode a click switches to: "1:1" while fitted, "Sığdır" at real
        // size.
        bar.Items["fit"]!.Text = v.Fit ? "1:1" : "Sığdır";
        foreach (ToolStripMenuItem q in ((ToolStripDropDownButton)bar.Items["quality"]!).DropDownItems) q.Checked = Equals(q.Tag, v.Prefs.Hint);
        ((ToolStripDropDownButton)bar.Items["keys"]!).DropDownItems["sas"]!.Enabled = v.CanSendSas;
        ((ToolStripButton)bar.Items["block"]!).Checked = v.InputBlocked;
        ((ToolStripButton)bar.Items["side"]!).Checked = v.SidePanelVisible;
        ((ToolStripButton)bar.Items["chat"]!).Checked = v.ChatVisible;
        var monitors = (ToolStripDropDownButton)bar.Items["monitors"]!;
        // Rebuild only when the monitor count or the selected monitor changed. Every item's Tag is
        // the int index set below.
        if (monitors.DropDownItems.Count != v.Monitors.Count || monitors.DropDownItems.Cast<ToolStripMenuItem>().Any(i => i.Checked != ((int)i.Tag! == v.CurrentMonitor)))
        {
            monitors.DropDownItems.Clear();
            foreach (var m in v.Monitors)
                monitors.DropDownItems.Add(new ToolStripMenuItem($"{m.Index + 1}: {m.Name} ({m.Width}×{m.Height}){(m.Primary ? " · ana" : "")}", null,
                    (_, _) => v.SelectMonitor(m.Index)) { Tag = m.Index, Checked = m.Index == v.CurrentMonitor });
            // Stays disabled with a single monitor.
            monitors.Enabled = v.Monitors.Count > 1;
        }
    }

    // ------------------------------------------------------------ profil ve güncelleme

    async Task EditProfileAsync()
    {
        using var dlg = new ProfileForm(_settings);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var photo = OperatorSettings.LoadPhoto();
        // The avatar changes only if the photo was changed, but name and title are always sent.
        if (dlg.PhotoChanged) _avatar.Picture = photo;
        ShowMe();
        try
        {
            await _api.UpdateMeAsync(_settings.Name, _settings.Title);
            byte[]? png = null;
            // The photo is encoded as PNG for upload. When there is no photo, null is sent, but
            // only if the photo was changed.
            if (photo != null) { using var ms = new MemoryStream(); photo.Save(ms, System.Drawing.Imaging.ImageFormat.Png); png = ms.ToArray(); }
            if (dlg.PhotoChanged) await _api.SetPhotoAsync(png);
            _status.Text = "Profil kaydedildi.";
        }
        catch (Exception ex) { await HandleAsync(ex); }
    }

    async Task CheckUpdateAsync(bool manual)
    {
        if (_api.Server is null) return;
        try
        {
            var latest = await AppUpdate.CheckAsync(_api.Server);
            if (latest is null) { if (manual) _status.Text = $"Uygulama güncel (sürüm {Product.Version})."; return; }
            if (MessageBox.Show(this, $"Yeni sürüm var ({FileClip.Size(latest.Size)}, {latest.ModifiedAt.LocalDateTime:dd.MM.yyyy}). İndirilip kurulsun mu?",
                    "Güncelleme", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var file = await AppUpdate.DownloadAsync(_api.Server, _api.Token, latest, new Progress<int>(p => _status.Text = $"Güncelleme indiriliyor... %{p}"));
            _status.Text = "Güncelleme kuruluyor...";
            // When the update is applied the app exits fully instead of going to the tray.
            if (await AppUpdate.ApplyAsync(file)) { CloseToTray = false; Close(); }
        }
        catch (Exception ex) { _status.Text = "Güncelleme: " + PocApi.Describe(ex); }
    }

    // ------------------------------------------------------------ kapanış

    void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a user close is turned into hiding. Shutdown, Application.Exit and every close that
        // sets CloseToTray to false go through the full shutdown.
        if (CloseToTray && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
        _poll.Stop();
        // Sessions are left without waiting, because the form is closing.
        foreach (TabPage p in _tabs.TabPages) if (p.Tag is SessionView v) _ = v.LeaveAsync();
        // Waits at most 3 seconds for the in-process host to stop. Failures are ignored so closing
        // is never blocked.
        try { (_host as HostService)?.StopAsync().Wait(3000); } catch { }
        (_host as HostPipeClient)?.Dispose();
        // Drop the callback so nothing can reopen this closed form.
        SessionHost.ShowMain = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _poll.Dispose(); _api.Dispose(); _photos.Dispose(); }
        base.Dispose(disposing);
    }

    // ------------------------------------------------------------ yardımcılar

    static ListView List(params (string Text, int Width)[] columns)
    {
        // Single selection only; Selected reads just the first selected index.
        var l = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.None, Font = UiKit.F(9.75f) };
        foreach (var (text, width) in columns) l.Columns.Add(text, width);
        return l;
    }

    /// <summary>
    /// Assumes single selection and rows in the same order as items. An index past the end of the
    /// list yields null instead of throwing.
    /// </summary>
    static T? Selected<T>(ListView list, List<T> items) where T : class =>
        list.SelectedIndices.Count > 0 && list.SelectedIndices[0] < items.Count ? items[list.SelectedIndices[0]] : null;

    static Button Act(string text, Func<Task> action, bool primary = false)
    {
        var b = primary ? UiKit.Filled(text, UiKit.Accent) : UiKit.Outline(text, UiKit.Line, UiKit.Ink);
        b.AutoSize = true;
        b.Height = 32;
        b.Click += async (_, _) => await action();
        return b;
    }

    static FlowLayoutPanel Bar(params Control[] buttons)
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(6, 6, 6, 0), BackColor = Color.White };
        bar.Controls.AddRange(buttons);
        return bar;
    }
}
