/*
 * Connects the contacts tab's buttons, list and paging controls to the form's contact operations.
 * Most handlers pass their work to Run. The two group buttons open GroupMenu with a callback that
 * adds contacts to the chosen group. The paging handlers work out a page index and hand it to
 * GoPage.
 */
namespace ValsaVo.Desktop;

public sealed partial class MainForm : Form
{
    Button toGroup = null!;
    Button allToGroup = null!;

    async void OnImportContacts(object? s, EventArgs e) => await Run(ImportContacts);

    async void OnAddContact(object? s, EventArgs e) => await Run(AddContact);

    async void OnDeleteContacts(object? s, EventArgs e) => await Run(DeleteContacts);

    async void OnEditContact(object? s, EventArgs e) => await Run(EditContact);

    async void OnFilterCampaign(object? s, EventArgs e) => await Run(StartFilterCampaign);

    void OnRequery(object? s, EventArgs e) => Requery();

    /// <summary>
    /// Sends only the ids of the selected contacts, with a null filter, and returns early when
    /// nothing is selected.
    /// </summary>
    void OnAddSelected(object? s, EventArgs e) => GroupMenu(toGroup, async g => {
        var ids = SelectedContacts().Select(c => c.Id).ToArray();
        if (ids.Length == 0) { Info(L.T("Select one or more contacts first.")); return; }
        var n = await _api.AddToGroup(g.Id, ids, null);
        Info(L.F("Added {0} contact(s) to \"{1}\".", n, g.Name));
    });

    /// <summary>
    /// Sends null ids with CurrentFilter() instead, so the request covers every contact the current
    /// filter matches, after the user confirms.
    /// </summary>
    void OnAddAllContacts(object? s, EventArgs e) => GroupMenu(allToGroup, async g => {
        if (!Confirm(L.F("Add all {0} contacts shown ({1}) to \"{2}\"?", _contactTotal, DescribeFilter(), g.Name)))
            return;

        var n = await _api.AddToGroup(g.Id, null, CurrentFilter());
        Info(L.F("Added {0} contact(s) to \"{1}\".", n, g.Name));
    });

    void OnResetFilters(object? s, EventArgs e) {
        // The flag stays set while every filter control is reset, and is cleared just before the
        // single explicit Requery.
        _refillingFacets = true;
        foreach (var picker in FilterBoxes) picker.Clear();
        foreach (var d in DateBoxes) d.Checked = false;
        _cSearch.Text = ""; _minTotal.Text = "";
        _fErpActive.Checked = true; _fRemoved.Checked = false;
        _fSource.SelectedIndex = 0; _fGdpr.SelectedIndex = 0;
        _refillingFacets = false;
        Requery();
    }

    async void OnReloadPurchaseFacets(object? s, EventArgs e) => await Run(() => ReloadPurchaseFacets(true));

    async void OnContactDebounceTick(object? s, EventArgs e) {
        // The timer is stopped before the reload, so it does not fire again until something
        // restarts it.
        _cDebounce.Stop();
        await Run(ReloadContacts);
    }

    async void OnShowPurchases(object? s, EventArgs e) => await Run(ShowPurchases);

    void OnRetrieveContactItem(object? s, RetrieveVirtualItemEventArgs e) => e.Item = ContactItem(e.ItemIndex);

    void OnContactSelectionChanged(object? s, EventArgs e) => UpdateContactFooter();

    void OnContactRangeSelectionChanged(object? s, ListViewVirtualItemsSelectionRangeChangedEventArgs e) => UpdateContactFooter();

    async void OnFirst(object? s, EventArgs e) => await GoPage(0);
    async void OnPrev(object? s, EventArgs e) => await GoPage(_cPageIndex - 1);
    async void OnNext(object? s, EventArgs e) => await GoPage(_cPageIndex + 1);
    async void OnLast(object? s, EventArgs e) => await GoPage(PageCount - 1);
    /// <summary>
    /// The page box counts from one, but GoPage takes a zero-based index, so a box value of 3
    /// requests page 2. Nothing happens while _cPaging is set.
    /// </summary>
    async void OnPageBoxChanged(object? s, EventArgs e) { if (!_cPaging) await GoPage((int)_cPageBox.Value - 1); }
}
