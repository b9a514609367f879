using System.Globalization;
using System.Text.RegularExpressions;

namespace ValsaVo.Desktop;

// The window itself: its fields, the tabs and their controls, each wired to its handler, and the
// small helpers that the other parts of the form call.
public sealed partial class MainForm : Form
{
    private readonly Api _api;
    private readonly ContactTabHandlers _contactHandlers;
    // The screen's DPI, which Mono's Control does not report; read once from the window's graphics.
    private readonly int _dpi;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };

    // Contacts
    private readonly TextBox _cSearch = new() { Width = 260, PlaceholderText = L.T("name, number, ΑΦΜ, email…") };
    private readonly MultiPick _fCustomerType = new(130), _fPersonGroup = new(130), _fPersonCategory = new(130), _fProfession = new(130),
        _fSex = new(90), _fPersonKind = new(110), _fRegion = new(130), _fPrefecture = new(130), _fCity = new(130), _fArea = new(130),
        _fZip = new(90), _pFamily = new(130), _pSubfamily = new(130), _pCategory = new(130), _pBrand = new(130), _pRange = new(130),
        _pStore = new(130), _nFamily = new(130);
    private readonly DateTimePicker _pFrom = DatePicker(), _pTo = DatePicker(), _lpFrom = DatePicker(), _lpTo = DatePicker();
    private readonly TextBox _minTotal = new() { Width = 80 };
    private readonly CheckBox _fErpActive = new() { Text = L.T("Active in ERP only"), Checked = true, AutoSize = true };
    private readonly CheckBox _fRemoved = new() { Text = L.T("Show removed from ERP"), AutoSize = true };
    private readonly ComboBox _fSource = Choice("All", "ERP", "Manual");
    private readonly ComboBox _fGdpr = Choice("All", "Signed", "Not signed");
    private readonly System.Windows.Forms.Timer _cDebounce = new() { Interval = 400 };
    private readonly ListView _contacts = Details("Name", "Mobile", "Customer type", "Group", "Profession", "City", "Area", "Prefecture",
        "Last purchase", "Purchases", "Spent €", "GDPR", "Email", "ΑΦΜ", "Code", "Source");
    private readonly Label _cCount = new() { AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
    private readonly Label _cFooter = new() { AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
    private readonly Label _cPageOf = new() { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
    private readonly NumericUpDown _cPageBox = new() { Width = 70, Minimum = 1, Maximum = 1 };
    private readonly Button _cFirst = new() { Text = "«", Width = 36 }, _cPrev = new() { Text = "‹", Width = 36 },
        _cNext = new() { Text = "›", Width = 36 }, _cLast = new() { Text = "»", Width = 36 };
    private readonly int _cPageSize = 100;
    private int _cPageIndex, _cSortColumn, _contactTotal;
    private bool _cSortDesc, _cPaging, _refillingFacets;
    private string? _facetFamily, _facetSubfamily;
    private List<Contact> _contactRows = [];
    // The group drop-down of the "to group" buttons, refilled each time it opens.
    private readonly ContextMenuStrip _groupMenu = new();
    // One server sort key per column of the contact list, in the order of ContactItem.
    private static readonly string[] ContactSortKeys = ["name", "number", "customerType", "personGroup", "profession", "city", "area",
        "prefecture", "lastPurchase", "purchases", "totalAmount", "gdprDate", "email", "afm", "code", "source"];
    // Every number seen in the contacts, with its name, so a send typed by number carries it.
    private readonly Dictionary<string, string> _names = [];

    // Groups
    private List<Group> _groups = [];
    private readonly ListBox _groupList = new() { Dock = DockStyle.Fill, FormattingEnabled = true, IntegralHeight = false };
    private readonly ListView _members = Details("Name", "Mobile", "Customer type", "City", "Last purchase", "ΑΦΜ");
    private readonly Label _gCount = new() { AutoSize = true, Margin = new Padding(12, 8, 0, 0) };

    // Send SMS
    private readonly RadioButton _toOne = new() { Text = L.T("One number:"), AutoSize = true, Checked = true };
    private readonly RadioButton _toGroups = new() { Text = L.T("Groups:"), AutoSize = true };
    private readonly RadioButton _toFilter = new() { Text = L.T("Filtered contacts:"), AutoSize = true, Enabled = false };
    private readonly TextBox _number = new() { Width = 160 };
    private readonly Label _numberName = new() { AutoSize = true, Margin = new Padding(8, 6, 0, 0) };
    private readonly CheckedListBox _groupPick = new() { Width = 420, Height = 130, CheckOnClick = true, FormattingEnabled = true, IntegralHeight = false };
    private readonly Label _filterInfo = new() { AutoSize = true, Text = L.T("use «Send SMS to all matching…» in Contacts"), ForeColor = Theme.Muted, Margin = new Padding(0, 6, 0, 0) };
    private readonly TextBox _campaignName = new() { Width = 420, PlaceholderText = L.T("optional, for bulk sends") };
    private readonly TextBox _text = new() { Width = 620, Height = 160, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly Label _counter = new() { AutoSize = true };
    private ContactFilter? _campaignFilter;
    private int _campaignFilterCount;

    // Campaigns
    private readonly ListView _campaigns = Details("#", "Created", "Campaign", "Status", "Total", "Sent", "Failed", "Pending", "Started by", "IP", "Message");
    private readonly CheckBox _showSingles = new() { Text = L.T("Show single messages"), AutoSize = true, Margin = new Padding(12, 6, 0, 0) };
    private readonly Dictionary<long, string> _campaignNames = [];

    // Inbox, Outbox and the status line
    private readonly ListView _inbox = Details("Time", "From", "Name", "Message");
    private readonly ListView _outbox = Details("Time", "To", "Name", "Message", "Status", "Campaign");
    // Each message's row, by message id, so that a message whose status changes updates its row.
    private readonly Dictionary<long, ListViewItem> _messageRows = [];
    private long _lastVer;
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Text = L.T("Starting…") };
    private readonly System.Windows.Forms.Timer _statusTimer = new() { Interval = 2000 };

    // Log
    private readonly TextBox _logSearch = new() { Width = 320, PlaceholderText = L.T("user, computer, IP, number, text…") };
    private readonly ListView _log = Details("Time", "User", "Computer", "IP", "App", "Action", "Details");
    private List<AuditEntry> _logRows = [];

    public MainForm(Api api)
    {
        _api = api;
        _contactHandlers = new ContactTabHandlers { form = this };
        Text = "ValsaVo";
        // Set before the controls are added: Mono sizes a list's header for the font it has when
        // first shown, and the list on the first tab would otherwise lose its header.
        Font = Theme.Body;
        Size = new Size(1280, 820);
        StartPosition = FormStartPosition.CenterScreen;
        foreach (var key in new[] { "Inbox", "Outbox", "Send SMS", "Contacts", "Groups", "Campaigns", "Log" })
            _tabs.TabPages.Add(L.T(key));
        BuildMessageTabs(_tabs.TabPages[0], _tabs.TabPages[1]);
        BuildSendTab(_tabs.TabPages[2]);
        BuildContactsTab(_tabs.TabPages[3]);
        BuildGroupsTab(_tabs.TabPages[4]);
        BuildCampaignsTab(_tabs.TabPages[5]);
        BuildLogTab(_tabs.TabPages[6]);
        _tabs.SelectedIndexChanged += async (_, _) =>
        {
            if (_tabs.SelectedIndex == 5) await Run(ReloadCampaigns);
            else if (_tabs.SelectedIndex == 6) await Run(ReloadLog);
        };
        Controls.AddRange([_tabs, _status]);
        using (var g = CreateGraphics()) _dpi = (int)g.DpiX;
        Theme.Apply(this, _dpi);
        _statusTimer.Tick += async (_, _) => await Quietly(PollStatus);
        // The server logs the end of the session. A server that is gone by then has nowhere to log
        // it, so the answer is neither waited on for long nor reported.
        FormClosed += (_, _) => Task.Run(() => _api.Bye("Exit")).ContinueWith(_ => { }).Wait(TimeSpan.FromSeconds(3));
        Shown += async (_, _) =>
        {
            await Quietly(_api.Hello);
            _statusTimer.Start();
            await Quietly(PollStatus);
            await Run(ReloadContacts);
            await Run(ReloadGroups);
            await Run(ReloadCampaigns);
        };
    }

    private void BuildContactsTab(TabPage tab)
    {
        foreach (var box in FilterBoxes) box.Changed += OnRequery;
        _pFamily.Changed += OnReloadPurchaseFacets;
        _pSubfamily.Changed += OnReloadPurchaseFacets;
        foreach (var d in DateBoxes)
        {
            d.ValueChanged += OnRequery;
            // Mono raises no ValueChanged when the box's check is ticked or cleared, only when the
            // date changes; the click that toggles it requeries too.
            d.MouseUp += OnRequery;
        }
        _cSearch.TextChanged += OnRequery;
        _minTotal.TextChanged += OnRequery;
        _fErpActive.CheckedChanged += OnRequery;
        _fRemoved.CheckedChanged += OnRequery;
        _fSource.SelectedIndexChanged += OnRequery;
        _fGdpr.SelectedIndexChanged += OnRequery;
        _cDebounce.Tick += OnContactDebounceTick;

        _contacts.VirtualMode = true;
        _contacts.RetrieveVirtualItem += OnRetrieveContactItem;
        _contacts.SelectedIndexChanged += OnContactSelectionChanged;
        _contacts.VirtualItemsSelectionRangeChanged += OnContactRangeSelectionChanged;
        _contacts.ColumnClick += (_, e) => new ColumnSortClick { column = e.Column, owner = _contactHandlers }.OnClick();
        ShowSortArrow();

        _cFirst.Click += OnFirst;
        _cPrev.Click += OnPrev;
        _cNext.Click += OnNext;
        _cLast.Click += OnLast;
        _cPageBox.ValueChanged += OnPageBoxChanged;

        toGroup = new Button { Text = L.T("Add selected to group ▾"), AutoSize = true };
        toGroup.Click += OnAddSelected;
        allToGroup = new Button { Text = L.T("Add all matching to group ▾"), AutoSize = true };
        allToGroup.Click += OnAddAllContacts;

        // Docked rows stack from the last one added, so the filter rows are listed bottom first.
        var filters = new Control[] {
            Row(Caption("Also"), Caption("Did NOT buy family:"), _nFamily, Caption("Last purchase from:"), _lpFrom, Caption("to:"), _lpTo,
                Caption("Spent at least €:"), _minTotal),
            Row(Caption("Bought"), Caption("Family:"), _pFamily, Caption("Sub-family:"), _pSubfamily, Caption("Category:"), _pCategory,
                Caption("Brand:"), _pBrand, Caption("Range:"), _pRange, Caption("Store:"), _pStore, Caption("from:"), _pFrom, Caption("to:"), _pTo),
            Row(Caption("Region:"), _fRegion, Caption("Prefecture:"), _fPrefecture, Caption("City:"), _fCity, Caption("Area:"), _fArea,
                Caption("Postcode:"), _fZip),
            Row(Caption("Type:"), _fCustomerType, Caption("Group:"), _fPersonGroup, Caption("Category 1:"), _fPersonCategory,
                Caption("Profession:"), _fProfession, Caption("Sex:"), _fSex, Caption("Kind:"), _fPersonKind),
            Row(_cSearch, _fErpActive, _fRemoved, Caption("Source:"), _fSource, Caption("GDPR:"), _fGdpr, Command("Clear filters", OnResetFilters))};
        var actions = Row(Command("Refresh from ERP", OnImportContacts), Command("Add…", OnAddContact), Command("Edit…", OnEditContact),
            Command("Delete", OnDeleteContacts), Command("Purchases…", OnShowPurchases), toGroup, allToGroup,
            Command("Send SMS to all matching…", OnFilterCampaign), _cCount);
        var pager = Row(_cFirst, _cPrev, Caption("Page"), _cPageBox, _cPageOf, _cNext, _cLast, _cFooter);
        pager.Dock = DockStyle.Bottom;
        tab.Controls.AddRange([_contacts, pager, actions, .. filters]);
    }

    private void BuildGroupsTab(TabPage tab)
    {
        var split = new SplitContainer { Dock = DockStyle.Fill };
        var handlers = new GroupTabHandlers { form = this, split = split };
        _groupList.Format += GroupFormat;
        _groupList.SelectedIndexChanged += handlers.OnGroupSelected;
        split.Layout += handlers.OnSplitLayout;
        split.Panel1.Controls.AddRange([_groupList, Row(Command("New group…", handlers.OnNewGroupClick),
            Command("Rename…", handlers.OnRenameGroupClick), Command("Delete group", handlers.OnDeleteGroupClick))]);
        split.Panel2.Controls.AddRange([_members, Row(Command("Remove selected members", handlers.OnRemoveMembersClick),
            Command("Send SMS to this group", handlers.OnMessageGroupClick), _gCount)]);
        tab.Controls.Add(split);
    }

    private void BuildSendTab(TabPage tab)
    {
        _groupPick.Format += GroupFormat;
        // ItemCheck fires before the tick is applied, so the counter is brought up to date after it.
        _groupPick.ItemCheck += (_, _) => BeginInvoke(UpdateCounter);
        _text.TextChanged += (_, _) => UpdateCounter();
        foreach (var radio in new[] { _toOne, _toGroups, _toFilter }) radio.CheckedChanged += (_, _) => UpdateCounter();
        _number.TextChanged += (_, _) => _numberName.Text = Normalize(_number.Text) is { } n ? _names.GetValueOrDefault(n, "") : "";
        var send = Command("Send", async (_, _) => await Run(SendNow));
        send.Tag = "primary";

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoScroll = true };
        grid.Controls.AddRange([_toOne, Row(_number, _numberName), _toGroups, _groupPick, _toFilter, _filterInfo,
            Caption("Campaign name:"), _campaignName, Caption("Message:"), _text, new Label(), _counter, new Label(), send]);
        tab.Controls.Add(grid);
        UpdateCounter();
    }

    private void BuildMessageTabs(TabPage inbox, TabPage outbox)
    {
        foreach (var list in new[] { _inbox, _outbox, _log }) list.Columns[0].Width = 140;
        _inbox.Columns[3].Width = _outbox.Columns[3].Width = _log.Columns[6].Width = 520;
        var reply = Command("Reply", (_, _) => { if (Selected<Message>(_inbox) is { } m) StartCompose(m.Number); });
        inbox.Controls.AddRange([_inbox, Row(reply)]);
        outbox.Controls.Add(_outbox);
    }

    private void BuildCampaignsTab(TabPage tab)
    {
        _showSingles.CheckedChanged += async (_, _) => await Run(ReloadCampaigns);
        _campaigns.DoubleClick += async (_, _) => await Run(ShowCampaign);
        tab.Controls.AddRange([_campaigns, Row(Command("Refresh", async (_, _) => await Run(ReloadCampaigns)),
            Command("Cancel campaign", async (_, _) => await Run(CancelCampaign)), _showSingles)]);
    }

    private void BuildLogTab(TabPage tab)
    {
        _logSearch.TextChanged += async (_, _) => await Run(ReloadLog);
        var note = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(12, 8, 0, 0),
            Text = L.T("IP = the computer's network address as seen by the server. User and computer are reported by the app.") };
        tab.Controls.AddRange([_log, Row(_logSearch, Command("Export to Excel…", (_, _) => ExportLog()), note)]);
    }

    // ---- status line, Inbox and Outbox ----

    // The session calls and the status poll run unasked: a failure shows in the status line, not
    // in a message box at every tick.
    private async Task Quietly(Func<Task> action)
    {
        try { await action(); }
        catch (Exception e) when (Failure(e) is { } text) { _status.Text = text; }
    }

    private async Task PollStatus()
    {
        var s = await _api.Status();
        _status.Text = string.Join("   ·   ", L.Server(s.Text), L.F("{0} contacts", Count(s.Contacts)),
            s.QueuePending > 0 ? L.F("{0} waiting to send", Count(s.QueuePending)) : L.T("send queue empty"));
        if (s.MaxVer > _lastVer) await ReloadMessages();
    }

    private async Task ReloadMessages()
    {
        var messages = await _api.Messages(_lastVer);
        // A message of a campaign that this window has not seen yet needs the campaign's name.
        if (messages.Any(m => m.CampaignId is { } id && !_campaignNames.ContainsKey(id))) await ReloadCampaigns();
        foreach (var m in messages)
        {
            _lastVer = Math.Max(_lastVer, m.Ver);
            string[] cells = m.Direction == "in" ? [m.Time, m.Number, m.Name, OneLine(m.Text)]
                : [m.Time, m.Number, m.Name, OneLine(m.Text), L.State(m.Status), m.CampaignId is { } id ? L.CampaignName(_campaignNames.GetValueOrDefault(id, "")) : ""];
            if (_messageRows.TryGetValue(m.Id, out var item))
                for (var i = 0; i < cells.Length; i++) item.SubItems[i].Text = cells[i];
            else
            {
                item = _messageRows[m.Id] = new ListViewItem(cells);
                (m.Direction == "in" ? _inbox : _outbox).Items.Insert(0, item);
            }
            item.Tag = m;
        }
    }

    // ---- Campaigns ----

    private async Task CancelCampaign()
    {
        if (Selected<Campaign>(_campaigns) is not { } c) return;
        if (!Confirm(L.F("Cancel \"{0}\"? {1} unsent message(s) will not be sent.", L.CampaignName(c.Name), c.Pending))) return;
        await _api.CancelCampaign(c.Id);
        await ReloadCampaigns();
    }

    private async Task ShowCampaign()
    {
        if (Selected<Campaign>(_campaigns) is not { } c) return;
        var detail = await _api.CampaignDetail(c.Id);
        var list = Details("Mobile", "Name", "Status", "Sent at", "Attempts", "Error");
        foreach (var r in detail.Recipients)
            list.Items.Add(new ListViewItem([r.Number, r.Name, L.State(r.Status), r.SentAt ?? "", r.Attempts.ToString(), r.Error ?? ""]));
        var k = detail.Campaign;
        ShowList(L.CampaignName(k.Name), string.Join("\n", $"{L.T("Created:")} {k.Created}", $"{L.T("Status:")} {L.State(k.Status)}",
            $"{L.T("Started by:")} {k.CreatedBy}", $"{L.T("IP:")} {k.CreatedIp}", $"{L.T("Recipients:")} {k.Total}",
            $"{L.T("Sent / failed / pending:")} {k.Sent} / {k.Failed} / {k.Pending}", $"{L.T("Message:")} {k.Text}"), list);
    }

    // ---- Log ----

    private async Task ReloadLog()
    {
        _logRows = await _api.Audit(_logSearch.Text.Trim());
        _log.BeginUpdate();
        _log.Items.Clear();
        foreach (var a in _logRows)
            _log.Items.Add(new ListViewItem([a.Ts, a.User, a.Machine, a.Ip, a.App, L.Action(a.Action), L.AuditDetails(a.Details)]));
        _log.EndUpdate();
    }

    private void ExportLog()
    {
        using var dialog = new SaveFileDialog { Filter = L.T("Excel workbook") + " (*.xlsx)|*.xlsx", DefaultExt = "xlsx" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            AuditExport.Write(dialog.FileName, _logRows, _logSearch.Text.Trim());
            Info(L.F("Exported {0} log entries to\n{1}", _logRows.Count, dialog.FileName));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Info(L.F("Could not save the file: {0}", e.Message)); }
    }

    // ---- helpers ----

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 2, 4, 2) };
        row.Controls.AddRange(controls);
        return row;
    }

    private static Label Caption(string key) => new() { Text = L.T(key), AutoSize = true, Margin = new Padding(8, 8, 2, 0) };

    private static Button Command(string key, EventHandler click)
    {
        var button = new Button { Text = L.T(key), AutoSize = true };
        button.Click += click;
        return button;
    }

    private static ComboBox Choice(params string[] keys)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        box.Items.AddRange([.. keys.Select(L.T)]);
        box.SelectedIndex = 0;
        return box;
    }

    // With a check box, left unchecked: an unchecked picker is no bound at all.
    private static DateTimePicker DatePicker() =>
        new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 130 };

    private static ListView Details(params string[] keys)
    {
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        foreach (var key in keys) list.Columns.Add(L.T(key), 110);
        // Mono's ListView hides the header of a details list whose rows change while it is hidden, and
        // does not show it again; an update cycle when it is shown brings it back.
        list.VisibleChanged += (_, _) => { if (list.Visible) { list.BeginUpdate(); list.EndUpdate(); } };
        return list;
    }

    private async Task Run(Func<Task> action)
    {
        // Every action goes through here, so a refusal from the server or a lost connection ends
        // in a message rather than in an unhandled exception.
        try { await action(); }
        catch (Exception e) when (Failure(e) is { } text) { Info(text); }
    }

    // What the user is told of a server's refusal or of a server that cannot be reached; null for
    // any other exception, which is left to fail.
    private string? Failure(Exception e) => e switch
    {
        ApiException => L.Server(e.Message),
        HttpRequestException or TaskCanceledException => L.F("Cannot reach the SMS server at {0}: {1}", _api.BaseAddress, e.GetBaseException().Message),
        _ => null
    };

    private void Info(string text) => MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

    private bool Confirm(string text) =>
        MessageBox.Show(this, text, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;

    // One line of text from the user, or null when the dialog is cancelled.
    private string? Prompt(string title, string label, string initial = "")
    {
        using var dialog = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(380, 120)
        };
        var box = new TextBox { Text = initial, Location = new Point(12, 36), Width = 356 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(196, 76), Width = 80, Tag = "primary" };
        var cancel = new Button { Text = L.T("Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(288, 76), Width = 80 };
        dialog.Controls.AddRange([new Label { Text = label, Location = new Point(12, 12), AutoSize = true }, box, ok, cancel]);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        Theme.Apply(dialog, _dpi);
        return dialog.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
    }

    // A Greek mobile as the server stores it, ten digits from 69, whether typed with spaces or
    // with +30 or 0030 in front; anything else is null.
    private static string? Normalize(string raw) =>
        Regex.Match(Regex.Replace(raw, @"\s", ""), @"^(?:\+30|0030)?(69\d{8})$") is { Success: true } m ? m.Groups[1].Value : null;

    private static readonly CompareInfo GreekCompare = CultureInfo.GetCultureInfo("el-GR").CompareInfo;

    // Contains, ignoring case and accents the Greek way, so "ΑΘΗΝΑ" finds "Αθήνα".
    internal static bool Matches(string item, string query) =>
        GreekCompare.IndexOf(item, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    private static T? Selected<T>(ListView list) where T : class =>
        list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as T : null;

    private static string OneLine(string text) => string.Join(" ", text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

    // Mono's list has no sort glyph, so the sorted column's header carries an arrow.
    private void ShowSortArrow()
    {
        foreach (ColumnHeader column in _contacts.Columns)
            column.Text = column.Text.TrimEnd(' ', '▲', '▼') + (column.Index == _cSortColumn ? (_cSortDesc ? " ▼" : " ▲") : "");
    }

    private int PageCount => Math.Max(1, (_contactTotal + _cPageSize - 1) / _cPageSize);

    private Task GoPage(int index) => _contactHandlers.GoToPage(index);

    // The groups as a drop-down under the button: a group runs the action on it, "New group…"
    // creates one first.
    private void GroupMenu(Button button, Func<Group, Task> act)
    {
        _groupMenu.Items.Clear();
        foreach (var g in _groups) _groupMenu.Items.Add(g.Name, null, EditGroup(g, act));
        if (_groups.Count > 0) _groupMenu.Items.Add(new ToolStripSeparator());
        _groupMenu.Items.Add(L.T("New group…"), null, NewGroup(act));
        _groupMenu.Show(button, new Point(0, button.Height));
    }

    // The purchase lines of the one selected contact, in a dialog.
    private async Task ShowPurchases()
    {
        if (SelectedContacts() is not [var c]) { Info(L.T("Select one contact.")); return; }
        var lines = await _api.Purchases(c.Id);
        var list = Details("Family", "Sub-family", "Category", "Brand", "Range", "Store", "First", "Last", "Receipts", "Amount €");
        foreach (var p in lines)
            list.Items.Add(new ListViewItem([p.Family, p.Subfamily ?? "", p.Category ?? "", p.Brand ?? "", p.Range ?? "", p.Store,
                Date(p.FirstDate), Date(p.LastDate), p.Documents.ToString(), p.Amount.ToString("N2")]));
        ShowList($"{L.T("Purchases")} · {c.Name} ({c.Number})",
            L.F("{0} purchases, {1} € in total, first {2}, last {3}", c.Purchases, c.TotalAmount.ToString("N2"), Date(c.FirstPurchase), Date(c.LastPurchase)), list);
    }

    // A dialog of header lines above a list, closed with Close or Esc.
    private void ShowList(string title, string header, ListView list)
    {
        using var dialog = new Form
        {
            Text = title, StartPosition = FormStartPosition.CenterParent, Size = new Size(1000, 480), ShowInTaskbar = false,
            MinimizeBox = false
        };
        var close = Command("Close", (_, _) => dialog.Close());
        close.DialogResult = DialogResult.Cancel;
        dialog.CancelButton = close;
        var top = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8), Text = header };
        var buttons = Row(close);
        buttons.Dock = DockStyle.Bottom;
        dialog.Controls.AddRange([list, buttons, top]);
        Theme.Apply(dialog, _dpi);
        dialog.ShowDialog(this);
    }
}
