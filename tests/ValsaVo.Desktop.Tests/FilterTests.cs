/*
 * Checks that the main form's contact filter boxes become a ContactFilter and a readable summary,
 * and that reset clears them, all without a server. Pick writes a MultiPick's private selection
 * set directly, and the groups-and-send tests reuse it to set a city before a filter send. The
 * second test only shows the form and waits for the failed first load to report its connection
 * errors.
 */
using System.Reflection;

namespace ValsaVo.Desktop.Tests;

public class FilterTests
{
    // A port where nothing listens: these tests need no server.
    private const string Nowhere = "http://127.0.0.1:9";

    /// <summary>Makes these values the box's picks, as its popup's OK does, without starting a query.</summary>
    internal static void Pick(MultiPick box, params string[] values)
    {
        // Edits the private _sel set in place through reflection, so Changed is not raised and no
        // reload starts; if the field is renamed, GetField returns null and the ! turns that into
        // a NullReferenceException.
        var sel = (HashSet<string>)typeof(MultiPick).GetField("_sel", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(box)!;
        sel.Clear();
        sel.UnionWith(values);
    }

    [Fact]
    public void CurrentFilter_and_DescribeFilter_read_every_set_box()
    {
        using var ui = new Ui(Nowhere);
        // With nothing set, the filter equals the default record and the summary names only the
        // active-in-ERP default.
        Assert.Equal(new ContactFilter("", null, true, true), ui.Call("CurrentFilter"));
        Assert.Equal("active in ERP", ui.Call("DescribeFilter"));

        ui.Get<TextBox>("_cSearch").Text = " Νίκος ";
        Pick(ui.Get<MultiPick>("_fCity"), "Αθήνα", "Βόλος");
        Pick(ui.Get<MultiPick>("_pFamily"), "Ψυγεία");
        Pick(ui.Get<MultiPick>("_nFamily"), "Κλιματιστικά");
        ui.Get<ComboBox>("_fGdpr").SelectedIndex = 1;
        ui.Get<ComboBox>("_fSource").SelectedIndex = 2;
        ui.Get<TextBox>("_minTotal").Text = "150";
        var from = ui.Get<DateTimePicker>("_lpFrom");
        from.Value = new DateTime(2024, 3, 5);
        from.Checked = true;
        ui.Get<CheckBox>("_fErpActive").Checked = false;
        ui.Get<CheckBox>("_fRemoved").Checked = true;

        var f = (ContactFilter)ui.Call("CurrentFilter")!;
        Assert.Equal("Νίκος", f.Search);
        // Two picks in one box travel as one value under the key city, joined with a newline,
        // while DescribeFilter joins them with " / ".
        Assert.Equal("Αθήνα\nΒόλος", Assert.Single(f.Fields!, kv => kv.Key == "city").Value);
        // Unticking active-in-ERP makes ErpActive null, not false, so the filter stops restricting
        // on it; source index 2 maps to manual and GDPR index 1 to true.
        Assert.Equal((null, null, "manual", true), (f.ErpActive, f.Active, f.Source, f.Gdpr));
        // Only the checked From picker counts, written as yyyy-MM-dd; the unchecked To stays null,
        // which the summary shows as an open range ending in a dash.
        Assert.Equal(("2024-03-05", null, 150m), (f.LastPurchaseFrom, f.LastPurchaseTo, f.MinTotal));
        Assert.Equal(new PurchaseFilter("Ψυγεία"), f.Bought);
        Assert.Equal(new PurchaseFilter("Κλιματιστικά"), f.NotBought);
        Assert.Equal("Νίκος · Αθήνα / Βόλος · Source: Manual · GDPR signed · bought Ψυγεία · did not buy Κλιματιστικά · last purchase 05/03/2024– · spent ≥ 150 €",
            ui.Call("DescribeFilter"));

        // A comma is a decimal mark; a mark before three digits groups thousands.
        ui.Get<TextBox>("_minTotal").Text = "150,5";
        // "150,5" reads as 150.5, "1.500" as 1500 because three digits follow the dot, and
        // "1.500,5" applies both rules.
        Assert.Equal(150.5m, ((ContactFilter)ui.Call("CurrentFilter")!).MinTotal);
        ui.Get<TextBox>("_minTotal").Text = "1.500";
        Assert.Equal(1500m, ((ContactFilter)ui.Call("CurrentFilter")!).MinTotal);
        ui.Get<TextBox>("_minTotal").Text = "1.500,5";
        Assert.Equal(1500.5m, ((ContactFilter)ui.Call("CurrentFilter")!).MinTotal);

        // Clear filters puts every box back, active-in-ERP on.
        ui.Call("OnResetFilters", null, EventArgs.Empty);
        // OnResetFilters is an event handler, so it is called with a null sender; afterwards the
        // filter equals the starting default again.
        Assert.Equal(new ContactFilter("", null, true, true), ui.Call("CurrentFilter"));
    }

    [Fact]
    public void First_load_without_a_server_says_it_cannot_reach_it()
    {
        using var ui = new Ui(Nowhere);
        ui.Form.Show();
        // The first show produces three message boxes, each recorded by the answering timer, all
        // with the same unreachable-server prefix.
        ui.Until(() => ui.Messages.Count == 3);
        Assert.All(ui.Messages, m => Assert.StartsWith("Cannot reach the SMS server at http://127.0.0.1:9/: ", m));
        // The status line says so too, without a message box of its own.
        ui.Until(() => ui.Get<Label>("_status").Text.StartsWith("Cannot reach the SMS server at http://127.0.0.1:9/: "));
        // Counting again after the status wait shows that the status text did not bring a fourth
        // box.
        Assert.Equal(3, ui.Messages.Count);
    }
}
