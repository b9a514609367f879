using System.Reflection;

namespace ValsaVo.Desktop.Tests;

public class ContactsTests
{
    /// <summary>
    /// Reads the box's private _items list through reflection to see which values the box offers.
    /// </summary>
    private static List<string> Items(MultiPick box) =>
        (List<string>)typeof(MultiPick).GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(box)!;

    [Fact]
    public void Refresh_from_ERP_imports_customers_with_a_mobile_and_deactivates_those_gone()
    {
        using var s = new Session();
        // The Session's own start-up refresh produced this message: six customers, but only five
        // distinct mobiles, and all five are new.
        Assert.Equal("Read 6 customers and found 5 distinct mobiles (69…).\n5 new, 0 updated.\n6 purchase-history rows.", s.Ui.Messages[1]);
        // Only four of the five contacts are listed, because Δέλτα Δήμητρα appears only once the
        // ERP-active box is cleared, as the next test shows.
        Assert.Equal(["Άλφα Αθηνά", "Βήτα Βασίλης", "Γάμμα Γιώργος", "Ζήτα Ζωή"], s.Names);
        Assert.Equal("6900000006", s.Rows[3].Number);

        // Dropping every line that mentions B02 removes one customer. The next import then reads 5
        // customers and 4 mobiles. All 4 are already known, so they count as updated, and the
        // missing one is kept but deactivated. The list falls to 3 rows.
        File.WriteAllLines(s.Server.ErpFile, File.ReadAllLines(s.Server.ErpFile).Where(l => !l.Contains("B02")));
        s.Ui.Press("Refresh from ERP", () => s.Rows.Count == 3);
        Assert.Equal("Read 5 customers and found 4 distinct mobiles (69…).\n0 new, 4 updated, 1 no longer in the ERP (kept, but not messaged).\n5 purchase-history rows.",
            s.Ui.Messages[3]);
    }

    [Fact]
    public void Contact_and_purchase_filters_narrow_the_page_and_the_lower_purchase_boxes()
    {
        using var s = new Session();
        FilterTests.Pick(s.Ui.Get<MultiPick>("_fCity"), "Αθήνα");
        s.Ui.Do("ReloadContacts");
        Assert.Equal(["Άλφα Αθηνά", "Γάμμα Γιώργος"], s.Names);
        // Picking nothing clears the city filter before the purchase filters are tried.
        FilterTests.Pick(s.Ui.Get<MultiPick>("_fCity"));

        FilterTests.Pick(s.Ui.Get<MultiPick>("_pFamily"), "Κλιματιστικά");
        s.Ui.Do("ReloadPurchaseFacets", true);
        // With the family set, the subfamily box offers only the subfamilies bought under
        // Κλιματιστικά.
        Assert.Equal(["Inverter", "Multi"], Items(s.Ui.Get<MultiPick>("_pSubfamily")));
        s.Ui.Do("ReloadContacts");
        Assert.Equal(["Άλφα Αθηνά", "Βήτα Βασίλης"], s.Names);
        FilterTests.Pick(s.Ui.Get<MultiPick>("_pSubfamily"), "Inverter");
        s.Ui.Do("ReloadContacts");
        Assert.Equal(["Άλφα Αθηνά"], s.Names);

        FilterTests.Pick(s.Ui.Get<MultiPick>("_pFamily"));
        FilterTests.Pick(s.Ui.Get<MultiPick>("_pSubfamily"));
        // A "not bought" family removes anyone with a line in that family. Άλφα Αθηνά, who bought
        // Ψυγεία, drops out.
        FilterTests.Pick(s.Ui.Get<MultiPick>("_nFamily"), "Ψυγεία");
        s.Ui.Do("ReloadContacts");
        Assert.Equal(["Βήτα Βασίλης", "Ζήτα Ζωή"], s.Names);

        // The removed and the ERP-inactive come back only when asked for.
        FilterTests.Pick(s.Ui.Get<MultiPick>("_nFamily"));
        s.Ui.Get<CheckBox>("_fErpActive").Checked = false;
        s.Ui.Do("ReloadContacts");
        Assert.Contains("Δέλτα Δήμητρα", s.Names);
    }

    [Fact]
    public void Column_clicks_sort_and_flip_and_the_pager_moves_through_pages()
    {
        using var s = new Session();
        // A page size of 3 against 4 visible contacts gives one full page and a second page with a
        // single row.
        typeof(MainForm).GetField("_cPageSize", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(s.Ui.Form, 3);
        var list = s.Ui.Get<ListView>("_contacts");
        void ClickColumn(int column) =>
            typeof(ListView).GetMethod("OnColumnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(list, [new ColumnClickEventArgs(column)]);

        // Column 10 is the spent amount, and its first click sorts by it.
        ClickColumn(10);
        s.Ui.Until(() => s.Rows.Count == 3 && s.Rows[0].Name == "Γάμμα Γιώργος");
        Assert.Equal(["Γάμμα Γιώργος", "Βήτα Βασίλης", "Ζήτα Ζωή"], s.Names);
        // The second click flips the order and marks only that header with ▼. Άλφα Αθηνά, who was
        // on page two, is now first, while the Name header stays plain.
        ClickColumn(10);
        s.Ui.Until(() => s.Rows[0].Name == "Άλφα Αθηνά");
        Assert.Equal("Spent € ▼", list.Columns[10].Text);
        Assert.Equal("Name", list.Columns[0].Text);

        // Page two holds the fourth row only, so the footer reads 4–4 and Next is disabled on the
        // last page.
        s.Ui.Press("›", () => s.Rows.Count == 1);
        Assert.Equal(["Γάμμα Γιώργος"], s.Names);
        Assert.Equal("Shown: 4–4 of 4   ·   Selected: 0", s.Ui.Get<Label>("_cFooter").Text);
        Assert.False(s.Ui.Get<Button>("_cNext").Enabled);
        s.Ui.Press("«", () => s.Rows.Count == 3);
    }

    [Fact]
    public void Add_edit_and_delete_a_manual_contact_and_refuse_a_number_already_there()
    {
        using var s = new Session();
        // Answers are used in the order the prompts ask: the number first, then the name. The
        // spaces are stripped, giving 6901112222.
        s.Ui.Answers.Enqueue("690 111 2222");
        s.Ui.Answers.Enqueue("Νέα Επαφή");
        s.Ui.Press("Add…", () => s.Rows is [{ Name: "Νέα Επαφή", Number: "6901112222", Source: "manual" }]);

        // With +30 removed, this is Άλφα Αθηνά's number, so the add is refused.
        s.Ui.Answers.Enqueue("+30 6900000001");
        var seen = s.Ui.Messages.Count;
        s.Ui.Press("Add…", () => s.Ui.Messages.Count > seen);
        Assert.Equal("This number is already in the contacts as «Άλφα Αθηνά» (from the ERP). Changes to ERP contacts are made in the ERP.", s.Ui.Messages.Last());
        s.Ui.Until(() => s.Names is ["Άλφα Αθηνά"]);
        s.Select(0);
        s.Ui.Press("Edit…", () => s.Ui.Messages.Count > seen + 1);
        Assert.Equal("This contact comes from the ERP. Changes to ERP contacts are made in the ERP.", s.Ui.Messages.Last());

        s.Ui.Get<TextBox>("_cSearch").Text = "6901112222";
        s.Ui.Until(() => s.Names is ["Νέα Επαφή"]);
        s.Select(0);
        s.Ui.Answers.Enqueue("6901112223");
        s.Ui.Answers.Enqueue("Μετονομασία");
        s.Ui.Press("Edit…", () => s.Rows is [{ Name: "Μετονομασία", Number: "6901112223" }]);

        // The server's refusal reaches the user through Run, in the interface's language.
        s.Select(0);
        s.Ui.Answers.Enqueue("6900000001");
        s.Ui.Answers.Enqueue("x");
        L.Greek = true;
        seen = s.Ui.Messages.Count;
        s.Ui.Press("Edit…", () => s.Ui.Messages.Count > seen);
        Assert.Equal("Ο αριθμός ανήκει ήδη στην επαφή «Άλφα Αθηνά».", s.Ui.Messages.Last());
        L.Greek = false;

        s.Select(0);
        // The confirmation question is still the last message shown once the row is gone.
        s.Ui.Press("Delete", () => s.Rows.Count == 0);
        Assert.Equal("Delete 1 manual contact(s)?", s.Ui.Messages.Last());
    }

    [Fact]
    public void Purchases_lists_the_lines_of_the_selected_contact()
    {
        using var s = new Session();
        s.Select(0);
        s.Ui.Press("Purchases…", () => s.Ui.Dialogs.Count == 1);
        var dialog = s.Ui.Dialogs[0];
        // Columns 0, 1, 6 and 8 hold the family, subfamily, a date and a count. The newest line
        // comes first.
        Assert.Equal([["Ψυγεία", "Δίπορτα", "01/02/2026", "1"], ["Κλιματιστικά", "Inverter", "10/01/2025", "1"]],
            dialog.Rows.Select(r => new[] { r[0], r[1], r[6], r[8] }));
        // The dates are shown as day/month/year, and the summary spans the earliest and latest
        // line.
        Assert.Contains(dialog.Labels, l => l.StartsWith("2 purchases, ") && l.EndsWith(", first 10/01/2025, last 01/02/2026"));
    }

    [Fact]
    public void Selected_and_all_matching_contacts_go_into_a_group_from_the_drop_down()
    {
        using var s = new Session();
        var menu = s.Ui.Get<ContextMenuStrip>("_groupMenu");
        s.Select(0, 1);
        // With no group yet, the drop-down holds a single entry, and the queued answer VIP names
        // the group it creates.
        s.Ui.Press("Add selected to group ▾", () => menu.Items.Count == 1);
        s.Ui.Answers.Enqueue("VIP");
        menu.Items[0].PerformClick();
        s.Ui.Until(() => s.Ui.Messages.Contains("Added 2 contact(s) to \"VIP\"."));

        s.Ui.Press("Add all matching to group ▾", () => menu.Items.Count == 3);
        Assert.Equal("VIP", menu.Items[0].Text);
        menu.Items[0].PerformClick();
        // Both contacts were already in VIP, so adding all four shown counts only 2 new members,
        // and the group ends with 4.
        s.Ui.Until(() => s.Ui.Messages.Count(m => m == "Added 2 contact(s) to \"VIP\".") == 2 && s.Ui.Get<List<Group>>("_groups") is [{ Count: 4 }]);
        Assert.Contains("Add all 4 contacts shown (active in ERP) to \"VIP\"?", s.Ui.Messages);
    }
}
