using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValsaVo.Desktop;

public sealed partial class MainForm : Form
{
    // The filter boxes, listed together so that clearing the filter visits every one of them.
    private MultiPick[] FilterBoxes => [_fCustomerType, _fPersonGroup, _fPersonCategory, _fProfession, _fSex, _fPersonKind,
        _fRegion, _fPrefecture, _fCity, _fArea, _fZip, _pFamily, _pSubfamily, _pCategory, _pBrand, _pRange, _pStore, _nFamily];
    private DateTimePicker[] DateBoxes => [_pFrom, _pTo, _lpFrom, _lpTo];
    // The contact-side boxes keyed by the matching column of the data. The family boxes are left
    // out: a customer has no single family, so they match the purchase criteria instead.
    private (MultiPick Box, string Key)[] FieldBoxes => [(_fCustomerType, "customerType"), (_fPersonGroup, "personGroup"), (_fPersonCategory, "personCategory"),
        (_fProfession, "profession"), (_fSex, "sex"), (_fPersonKind, "personKind"),
        (_fRegion, "region"), (_fPrefecture, "prefecture"), (_fCity, "city"), (_fArea, "area"), (_fZip, "zip")];

    // Debounced rather than per keystroke: each change of the filters starts the timer, and the
    // query runs once the fields have been still for a moment.
    private void Requery()
    {
        // Refilling a facet box fires its change event. Under the flag that event must not restart
        // the query or reset the page.
        if (_refillingFacets)
        {
            return;
        }
        // A changed filter always starts again from the first page, because the old page number
        // may be past the new end.
        _cPageIndex = 0;
        _cDebounce.Stop();
        _cDebounce.Start();
    }

    private static string? FilterValue(MultiPick box) => box.Value;
    /// <summary>
    /// An unchecked picker means no bound on that side; a checked one gives an ISO date such as
    /// 2024-03-05.
    /// </summary>
    private static string? DateValue(DateTimePicker d) => d.Checked ? d.Value.ToString("yyyy-MM-dd") : null;

    private ContactFilter CurrentFilter()
    {
        var fields = FieldBoxes.Where(f => FilterValue(f.Box) is not null).ToDictionary(f => f.Key, f => FilterValue(f.Box)!);
        var bought = new PurchaseFilter(FilterValue(_pFamily), FilterValue(_pSubfamily), FilterValue(_pCategory), FilterValue(_pBrand), FilterValue(_pStore), DateValue(_pFrom), DateValue(_pTo), FilterValue(_pRange));
        var notBought = FilterValue(_nFamily) is { } nf ? new PurchaseFilter(nf, null, null, null, null, null, null, null) : null;
        // Accepts both a comma and a dot as the decimal mark, and takes a mark followed by exactly
        // three digits as a thousands mark: "1.500" and "1,500" become 1500, "1.500,5" becomes
        // 1500.5 and "150,5" becomes 150.5. Any text that does not parse leaves the minimum off.
        decimal? minTotal = decimal.TryParse(System.Text.RegularExpressions.Regex.Replace(_minTotal.Text.Trim(), @"[.,](?=\d{3}([.,]|$))", "").Replace(',', '.'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : null;
        return new ContactFilter(
            _cSearch.Text.Trim(),
            fields.Count > 0 ? fields : null,
            _fErpActive.Checked ? true : null,
            _fRemoved.Checked ? null : true,
            _fSource.SelectedIndex switch { 1 => "erp", 2 => "manual", _ => null },
            _fGdpr.SelectedIndex switch { 1 => true, 2 => false, _ => null },
            DateValue(_lpFrom), DateValue(_lpTo),
            minTotal,
            new[] { bought.Family, bought.Subfamily, bought.Category, bought.Brand, bought.Range, bought.Store, bought.From, bought.To }.Any(x => x is not null) ? bought : null,
            notBought);
    }

    // Everything that is on the filter, in words. Shown with the recipient rule of a campaign,
    // so it says not just how many contacts were chosen but what rule selected them.
    private string DescribeFilter()
    {
        var f = CurrentFilter();
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(f.Search)) parts.Add(f.Search);
        if (f.Fields is not null) parts.AddRange(f.Fields.Values.Select(Many));
        if (f.Source is { } source) parts.Add(L.T("Source:") + " " + L.T(source == "erp" ? "ERP" : "Manual"));
        if (f.Gdpr is { } gdpr) parts.Add(L.T(gdpr ? "GDPR signed" : "no GDPR form"));
        if (f.Bought is { } bought) parts.Add(L.T("bought") + " " + string.Join(" ",
            new[] { bought.Family, bought.Subfamily, bought.Category, bought.Brand, bought.Range, bought.Store }.Where(x => x is not null).Select(x => Many(x!)))
            + (bought.From is not null || bought.To is not null ? $" ({Date(bought.From)}–{Date(bought.To)})" : ""));
        // Only the family of the did-not-buy rule is ever set, because CurrentFilter builds it
        // from _nFamily alone.
        if (f.NotBought is { } nb) parts.Add(L.T("did not buy") + " " + Many(nb.Family ?? ""));
        if (f.LastPurchaseFrom is not null || f.LastPurchaseTo is not null) parts.Add(L.T("last purchase") + " " + Date(f.LastPurchaseFrom) + "–" + Date(f.LastPurchaseTo));
        if (f.MinTotal is { } min) parts.Add(L.F("spent ≥ {0} €", min));
        if (f.ErpActive == true) parts.Add(L.T("active in ERP"));
        return parts.Count == 0 ? L.T("no filter") : string.Join(" · ", parts);
    }

    // A multi-valued pick holds one value per line; shown here on a single line.
    private static string Many(string v) => v.Replace("\n", " / ");

    /// <summary>
    /// Anything that is not an ISO date is shown unchanged, and null is shown as empty.
    /// </summary>
    private static string Date(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : iso ?? "";

    // Gives the box the facet's values; a facet that is missing empties the box.
    private static void Refill(MultiPick box, IEnumerable<Facet> values) =>
        box.SetItems((values ?? []).Select(f => f.Value));

    private async Task ReloadFacets()
    {
        var facets = await _api.Facets();
        // Set only around the synchronous refill, after the await, so filter edits made while the
        // facets load still requery.
        _refillingFacets = true;
        try { foreach (var (box, key) in FieldBoxes) Refill(box, facets.GetValueOrDefault(key)); }
        finally { _refillingFacets = false; }
        await ReloadPurchaseFacets(narrowOnly: false);
    }

    // The purchase boxes form a hierarchy: picking a family or subfamily narrows the lower-level
    // boxes to its values. The combination is remembered so that the facets are asked for again
    // only when it changes.
    private async Task ReloadPurchaseFacets(bool narrowOnly)
    {
        var family = FilterValue(_pFamily);
        var sub = FilterValue(_pSubfamily);
        // A narrowing call with the same family and subfamily as last time would fetch the same
        // facets again, so it returns early. A full reload always refetches.
        if (narrowOnly && family == _facetFamily && sub == _facetSubfamily) return;
        _facetFamily = family;
        _facetSubfamily = sub;

        // The cached pair is set before the await. A second narrowing call with the same pair,
        // made while this one is in flight, returns early instead of fetching again.
        var f = await _api.PurchaseFacets(family, sub);
        _refillingFacets = true;
        try
        {
            // A reply for a pair that has changed since is stale: the newer call refills these two.
            if (family == _facetFamily && sub == _facetSubfamily)
            {
                Refill(_pSubfamily, f.GetValueOrDefault("subfamily"));
                Refill(_pCategory, f.GetValueOrDefault("category"));
            }
            // The top level and the boxes outside the hierarchy are refilled only on a full
            // reload, on both the buy filter and the did-not-buy rule: what is ticked there has to stay findable.
            if (!narrowOnly)
            {
                Refill(_pFamily, f.GetValueOrDefault("family"));
                Refill(_nFamily, f.GetValueOrDefault("family"));
                Refill(_pBrand, f.GetValueOrDefault("brand"));
                Refill(_pRange, f.GetValueOrDefault("range"));
                Refill(_pStore, f.GetValueOrDefault("store"));
            }
        }
        finally { _refillingFacets = false; }
    }

    private async Task ReloadContacts()
    {
        // An empty customer-type box means the facets have not loaded yet, e.g. on the first load,
        // so they are filled before the filter is read.
        if (_fCustomerType.ItemCount == 0) await ReloadFacets();
        var filter = CurrentFilter();
        var page = await _api.Contacts(filter, _cPageSize, _cPageIndex * _cPageSize, ContactSortKeys[_cSortColumn], _cSortDesc);
        // Past the last page after a delete or a narrower filter: show the last page instead.
        if (page.Items.Count == 0 && page.Total > 0 && _cPageIndex > 0)
        {
            _cPageIndex = (page.Total - 1) / _cPageSize;
            page = await _api.Contacts(filter, _cPageSize, _cPageIndex * _cPageSize, ContactSortKeys[_cSortColumn], _cSortDesc);
        }
        // Remembers the name of every number seen, so a single send typed by number can still
        // carry the contact's name.
        foreach (var c in page.Items)
            _names[c.Number] = c.Name;
        _contacts.SelectedIndices.Clear();
        _contactTotal = page.Total;
        // Lower the count before swapping the rows, so the list never asks for a row that is no longer there.
        if (page.Items.Count < _contacts.VirtualListSize) _contacts.VirtualListSize = page.Items.Count;
        _contactRows = page.Items;
        _contacts.VirtualListSize = _contactRows.Count;
        _contacts.Invalidate();
        _cCount.Text = L.F("{0} contact(s)", page.Total);
        if (_contactRows.Count > 0) _contacts.EnsureVisible(0);
        UpdatePager();
        UpdateContactFooter();
    }

    // The page box is set under a flag, so that its value-changed handler does not take the
    // move below for a jump.
    private void UpdatePager()
    {
        // Maximum is set before Value so that the new page number is never above the old limit
        // when it is assigned.
        _cPaging = true;
        _cPageBox.Maximum = PageCount;
        _cPageBox.Value = _cPageIndex + 1;
        _cPaging = false;
        _cPageOf.Text = L.F("of {0}", Count(PageCount));
        _cFirst.Enabled = _cPageIndex > 0;
        _cPrev.Enabled = _cPageIndex > 0;
        _cNext.Enabled = _cPageIndex < PageCount - 1;
        _cLast.Enabled = _cPageIndex < PageCount - 1;
    }

    private void UpdateContactFooter()
    {
        // With no rows the range shows as 0–0 rather than starting one past an empty page. On page
        // 3 with a page size of 20 and 7 rows it reads 41–47.
        var first = _contactRows.Count == 0 ? 0 : _cPageIndex * _cPageSize + 1;
        _cFooter.Text = L.F("Shown: {0}–{1} of {2}   ·   Selected: {3}",
            Count(first), Count(_cPageIndex * _cPageSize + _contactRows.Count), Count(_contactTotal), Count(_contacts.SelectedIndices.Count));
    }

    // Numbers grouped into thousands the way the interface language writes them.
    private static string Count(int n) => n.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo(L.Greek ? "el-GR" : "en-US"));

    private ListViewItem ContactItem(int index)
    {
        // Kept as a guard all the same: the list may ask for a row while the size and the rows are
        // being changed, and it gets a blank row of the right width instead of an index error.
        if (index >= _contactRows.Count) return new ListViewItem([.. Enumerable.Repeat("", _contacts.Columns.Count)]);
        var c = _contactRows[index];
        var item = new ListViewItem([c.Name, c.Number, c.CustomerType, c.PersonGroup, c.Profession, c.City, c.Area, c.Prefecture,
            Date(c.LastPurchase), c.Purchases > 0 ? c.Purchases.ToString() : "", c.TotalAmount > 0 ? c.TotalAmount.ToString("N0") : "", Date(c.GdprDate), c.Email, c.Afm, c.Code, L.T(c.Source == "manual" ? "Manual" : "ERP")]) { Tag = c };
        if (!c.Active || !c.ErpActive) item.ForeColor = SystemColors.GrayText;
        return item;
    }

    private List<Contact> SelectedContacts() =>
        _contacts.SelectedIndices.Cast<int>().Where(i => i < _contactRows.Count).Select(i => _contactRows[i]).ToList();

    private async Task ReloadGroups()
    {
        _groups = await _api.Groups();
        // The selection and ticked groups are read before the lists are rebuilt, then restored by
        // id, since the Group objects are new after the reload.
        var sel = (_groupList.SelectedItem as Group)?.Id;
        var checkedIds = _groupPick.CheckedItems.Cast<Group>().Select(g => g.Id).ToHashSet();
        _groupList.BeginUpdate();
        _groupList.Items.Clear();
        foreach (var g in _groups) _groupList.Items.Add(g);
        _groupList.EndUpdate();
        // When the old group is gone, no index change fires, so the member list is reloaded here
        // by hand.
        var idx = _groups.FindIndex(g => g.Id == sel);
        if (idx >= 0) _groupList.SelectedIndex = idx;
        else await ReloadMembers();

        _groupPick.Items.Clear();
        foreach (var g in _groups) _groupPick.Items.Add(g, checkedIds.Contains(g.Id));
        UpdateCounter();
    }

    private static void GroupFormat(object? s, ListControlConvertEventArgs e)
    {
        if (e.ListItem is Group g) e.Value = $"{g.Name}  ({g.Count})";
    }

    private async Task ReloadMembers()
    {
        _members.Items.Clear();
        if (_groupList.SelectedItem is not Group g) { _gCount.Text = ""; return; }
        var members = await _api.Members(g.Id);
        // Another group was picked while this one loaded; its own load fills the list.
        if ((_groupList.SelectedItem as Group)?.Id != g.Id) return;
        _members.BeginUpdate();
        foreach (var c in members)
            _members.Items.Add(new ListViewItem([c.Name, c.Number, c.CustomerType, c.City, Date(c.LastPurchase), c.Afm]) { Tag = c, ForeColor = c.Active ? SystemColors.WindowText : SystemColors.GrayText });
        _members.EndUpdate();
        // Inactive members stay in the group, greyed out. The count tells the user that the send
        // skips them.
        var removed = members.Count(c => !c.Active);
        _gCount.Text = L.F("{0} member(s) in \"{1}\"", members.Count, g.Name) + (removed > 0 ? L.F(" · {0} removed from ERP (grey, skipped when sending)", removed) : "");
    }

    private async Task ReloadCampaigns()
    {
        var campaigns = await _api.Campaigns();
        foreach (var c in campaigns) _campaignNames[c.Id] = c.Name;
        var sel = Selected<Campaign>(_campaigns)?.Id;
        _campaigns.BeginUpdate();
        _campaigns.Items.Clear();
        // Single messages are hidden unless asked for. This matches the raw stored name, before
        // any translation.
        foreach (var c in campaigns.Where(c => _showSingles.Checked || c.Name is not "Single message"))
        {
            var item = new ListViewItem([c.Id.ToString(), c.Created, L.CampaignName(c.Name), L.State(c.Status),
                c.Total.ToString(), c.Sent.ToString(), c.Failed.ToString(), c.Pending.ToString(), c.CreatedBy, c.CreatedIp, OneLine(c.Text)]) { Tag = c };
            if (c.Status == "running") item.ForeColor = Theme.Accent;
            _campaigns.Items.Add(item);
            if (c.Id == sel) item.Selected = true;
        }
        _campaigns.EndUpdate();
    }

    private void StartCompose(string number)
    {
        _toOne.Checked = true;
        _number.Text = number;
        _tabs.SelectedIndex = 2;
        _text.Focus();
    }

    private void UpdateCounter()
    {
        var info = SmsText.Describe(_text.Text);
        if (_toGroups.Checked)
        {
            var chosen = _groupPick.CheckedItems.Cast<Group>().ToList();
            // Group counts are summed, so a contact in two groups counts twice. That is why the
            // total reads "up to".
            info += chosen.Count == 0 ? L.T("   ·   no group selected") : L.F("   ·   up to {0} recipients", chosen.Sum(g => g.Count));
        }
        else if (_toFilter.Checked)
            info += L.F("   ·   up to {0} recipients", _campaignFilterCount);
        _counter.Text = info;
    }

    private async Task SendNow()
    {
        var text = _text.Text.Trim();
        if (text.Length == 0) { Info(L.T("Type a message first.")); return; }
        var parts = SmsText.Measure(text).Parts;

        if (_toOne.Checked)
        {
            var number = Normalize(_number.Text);
            if (number is null) { Info(L.T("Enter a Greek mobile number (69…).")); return; }
            if (!Confirm(L.F("Send this SMS to {0}?\n\n{1}", number + (_numberName.Text.Length > 0 ? " (" + _numberName.Text + ")" : ""), text))) return;
            await _api.SendSingle(number, _names.GetValueOrDefault(number, ""), text);
            Info(L.T("Queued. It appears in the Outbox once the gateway confirms it."));
        }
        else if (_toFilter.Checked)
        {
            if (_campaignFilter is null) { Info(L.T("Choose the recipients in Contacts, then «Send SMS to all matching…».")); return; }
            // Re-count now: the list the filter was taken from may have grown since.
            var total = await _api.CountContacts(_campaignFilter);
            if (!Confirm(L.F("Send to {0} contacts matching: {1}\n({2} SMS each, about {3} min at the modem's rate).\n\n{4}\n\nThis cannot be undone once sent. Continue?",
                total, _filterInfo.Text, parts, Math.Ceiling(total * 5.0 / 60), text))) return;
            var name = _campaignName.Text.Trim();
            // A campaign left without a name gets one built from the time, e.g. "Filter 14/03
            // 09:30".
            if (name.Length == 0) name = $"{L.T("Filter")} {DateTime.Now:dd/MM HH:mm}";
            var n = await _api.SendCampaign(name, text, null, _campaignFilter);
            Info(L.F("Campaign \"{0}\" queued for {1} recipient(s). Follow it in the Campaigns tab.", name, n));
            _tabs.SelectedIndex = 5;
        }
        else
        {
            var chosen = _groupPick.CheckedItems.Cast<Group>().ToList();
            if (chosen.Count == 0) { Info(L.T("Tick one or more groups.")); return; }
            var recipients = chosen.Sum(g => g.Count);
            var eta = Math.Ceiling(recipients * 5.0 / 60);
            if (!Confirm(L.F("Send to {0}: up to {1} recipients ({2} SMS each, about {3} min at the gateway's rate).\n\n{4}\n\nThis cannot be undone once sent. Continue?",
                string.Join(", ", chosen.Select(g => g.Name)), recipients, parts, eta, text))) return;
            var name = _campaignName.Text.Trim();
            if (name.Length == 0) name = $"{string.Join(" + ", chosen.Select(g => g.Name))} {DateTime.Now:dd/MM HH:mm}";
            var n = await _api.SendCampaign(name, text, chosen.Select(g => g.Id).ToArray(), null);
            Info(L.F("Campaign \"{0}\" queued for {1} recipient(s). Follow it in the Campaigns tab.", name, n));
            _tabs.SelectedIndex = 5;
        }
        // The text and name are cleared only after a send. Every early return keeps them for
        // another try.
        _text.Clear();
        _campaignName.Clear();
    }

    private async Task ImportContacts()
    {
        if (!Confirm(L.T("Read all customers and their purchases from the ERP now (takes a few minutes)? New mobiles are added and details are updated."))) return;
        UseWaitCursor = true;
        try
        {
            var r = await _api.Import();
            // The error branch returns inside the try, so the wait cursor is still reset but the
            // facets and contacts are not reloaded.
            if (r.Error is not null) { Info(L.F("Import failed: {0}", L.Server(r.Error))); return; }
            Info(L.F("Read {0} customers and found {1} distinct mobiles (69…).\n{2} new, {3} updated", r.Rows, r.MobilesFound, r.Inserted, r.Updated)
                + (r.Deactivated > 0 ? L.F(", {0} no longer in the ERP (kept, but not messaged).", r.Deactivated) : ".")
                + "\n" + L.F("{0} purchase-history rows.", r.PurchaseRows));
        }
        finally
        {
            UseWaitCursor = false;
        }
        // The facets are reloaded before the contacts, since the import can bring new values into
        // the filter boxes.
        await ReloadFacets();
        await ReloadContacts();
    }

    private async Task AddContact()
    {
        var raw = Prompt(L.T("Add contact"), L.T("Mobile number (69…):"));
        if (raw is not { Length: > 0 }) return;
        var number = Normalize(raw);
        if (number is null) { Info(L.T("Enter a Greek mobile number (69…).")); return; }

        // The search can also match other contacts, so the exact number is picked from the first
        // few results.
        var existing = (await _api.Contacts(new ContactFilter(number, null), 5, 0)).Items.FirstOrDefault(c => c.Number == number);
        if (existing is not null)
        {
            Info(L.F(existing.Source == "manual"
                ? "This number is already in the contacts as «{0}». To change it, use Edit on that contact."
                : "This number is already in the contacts as «{0}» (from the ERP). Changes to ERP contacts are made in the ERP.", existing.Name));
            ShowContact(number);
            return;
        }

        // Cancelling the name prompt still adds the contact, with an empty name.
        var name = Prompt(L.T("Add contact"), L.T("Name:")) ?? "";
        await _api.AddContact(number, name);
        ShowContact(number);
    }

    // Clear every filter and point the search at the given contact.
    private void ShowContact(string number)
    {
        foreach (var box in FilterBoxes) box.Clear();
        foreach (var d in DateBoxes) d.Checked = false;
        _minTotal.Text = "";
        _fGdpr.SelectedIndex = 0;
        _fSource.SelectedIndex = 0;
        _fErpActive.Checked = false;
        // Removed contacts are included, so a contact just added or edited is found whatever its
        // state.
        _fRemoved.Checked = true;
        _cSearch.Text = number;
    }

    private async Task EditContact()
    {
        // Exactly one selected contact is required; the pattern both checks the count and binds c.
        if (SelectedContacts() is not [var c]) { Info(L.T("Select one contact.")); return; }
        if (c.Source != "manual") { Info(L.T("This contact comes from the ERP. Changes to ERP contacts are made in the ERP.")); return; }

        var raw = Prompt(L.T("Edit contact"), L.T("Mobile number (69…):"), c.Number);
        if (raw is not { Length: > 0 }) return;
        var number = Normalize(raw);
        if (number is null) { Info(L.T("Enter a Greek mobile number (69…).")); return; }
        var name = Prompt(L.T("Edit contact"), L.T("Name:"), c.Name);
        // Unlike when adding, cancelling the name prompt here drops the whole edit.
        if (name is null) return;
        await _api.UpdateContact(c.Id, number, name);
        ShowContact(number);
    }

    private async Task DeleteContacts()
    {
        var all = SelectedContacts();
        if (all.Count == 0) return;
        // Only manual contacts can be deleted here. ERP contacts in the selection are counted and
        // reported, but left alone.
        var chosen = all.Where(c => c.Source == "manual").ToList();
        if (chosen.Count == 0) { Info(L.T("ERP contacts cannot be deleted here; they are managed in the ERP.")); return; }
        var skipped = all.Count - chosen.Count;
        if (!Confirm(L.F("Delete {0} manual contact(s)?", chosen.Count) + (skipped > 0 ? "\n" + L.F("{0} ERP contact(s) in the selection are not deleted.", skipped) : ""))) return;
        // Deleted one at a time. If one call fails, the contacts before it stay deleted and the
        // list is not reloaded.
        foreach (var c in chosen)
            await _api.DeleteContact(c.Id);
        await ReloadContacts();
    }

    // Copies the filter into the compose tab as the recipient rule. Sending stays manual: the
    // campaign still asks to be approved and lists the recipient count before it goes out.
    private async Task StartFilterCampaign()
    {
        // Active is forced on, whatever the "removed" box says, so the list on screen may show
        // more contacts than get messaged.
        var filter = CurrentFilter() with { Active = true };   // removed contacts are not messaged
        var count = await _api.CountContacts(filter);
        // With nothing matching, the earlier recipient rule is kept unchanged.
        if (count == 0) { Info(L.T("No contacts match the filter.")); return; }
        _campaignFilter = filter;
        _campaignFilterCount = count;
        _filterInfo.Text = L.F("{0} contacts · {1}", count, DescribeFilter());
        _filterInfo.ForeColor = Theme.Text;
        _toFilter.Enabled = true;
        _toFilter.Checked = true;
        _tabs.SelectedIndex = 2;
        _text.Focus();
        UpdateCounter();
    }
}
