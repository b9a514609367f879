/*
 * Drives the group and send parts of the main form against a local server: creating, renaming,
 * filling, trimming and deleting a group, then sending to one number, to ticked groups and to the
 * current filter, and reading the campaign list. Session imports four ERP rows, so Rows[0] and
 * Rows[1] are two known contacts to add. Prompts are answered from Answers in queue order, and
 * confirmations are accepted by default. The last two tests use a bare Ui: one with no server, to
 * show validation stops each send, and one with a rejected key.
 */
namespace ValsaVo.Desktop.Tests;

public class GroupsAndSendTests
{
    /// <summary>
    /// Reads the form's private group cache, which each assertion compares after a press;
    /// ReloadGroups refreshes it.
    /// </summary>
    private static List<Group> Groups(Session s) => s.Ui.Get<List<Group>>("_groups");

    [Fact]
    public void Groups_tab_creates_renames_removes_members_and_deletes()
    {
        using var s = new Session();
        s.Ui.Get<TabControl>("_tabs").SelectedIndex = 4;
        // Queued before the press, since the prompt opens during the click and the timer answers
        // it from this queue.
        s.Ui.Answers.Enqueue("Πελάτες");
        s.Ui.Press("New group…", () => Groups(s) is [{ Name: "Πελάτες" }]);
        var list = s.Ui.Get<ListBox>("_groupList");
        list.SelectedIndex = 0;

        s.Ui.Answers.Enqueue("Καλοί πελάτες");
        s.Ui.Press("Rename…", () => Groups(s) is [{ Name: "Καλοί πελάτες" }]);
        // Members are added straight through the API, so ReloadGroups must run before the list and
        // the count label show them.
        s.Ui.Wait(s.Api.AddToGroup(Groups(s)[0].Id, [s.Rows[0].Id, s.Rows[1].Id], null));
        s.Ui.Do("ReloadGroups");
        var members = s.Ui.Get<ListView>("_members");
        s.Ui.Until(() => members.Items.Count == 2);
        Assert.Equal("2 member(s) in \"Καλοί πελάτες\"", s.Ui.Get<Label>("_gCount").Text);

        members.Items[0].Selected = true;
        // Press waits for both the cached count and the list to drop to one.
        s.Ui.Press("Remove selected members", () => Groups(s) is [{ Count: 1 }] && members.Items.Count == 1);
        Assert.Equal("Βήτα Βασίλης", members.Items[0].Text);

        // This button moves to the tab at index 2 with the send mode on groups and this group
        // already ticked.
        s.Ui.Press("Send SMS to this group", () => s.Ui.Get<TabControl>("_tabs").SelectedIndex == 2);
        Assert.True(s.Ui.Get<RadioButton>("_toGroups").Checked);
        Assert.Equal([Groups(s)[0].Id], s.Ui.Get<CheckedListBox>("_groupPick").CheckedItems.Cast<Group>().Select(g => g.Id));

        s.Ui.Press("Delete group", () => Groups(s).Count == 0);
        // Deletion asks first; the confirmation is accepted, and its text is the last message
        // recorded.
        Assert.Equal("Delete group \"Καλοί πελάτες\"? Its contacts stay in Contacts.", s.Ui.Messages.Last());
    }

    [Fact]
    public void Send_SMS_to_one_number_to_groups_and_to_the_filter_then_Campaigns_lists_them()
    {
        using var s = new Session();
        var text = s.Ui.Get<TextBox>("_text");
        s.Ui.Get<TextBox>("_number").Text = "690 000 0001";
        Assert.Equal("Άλφα Αθηνά", s.Ui.Get<Label>("_numberName").Text);
        text.Text = "Καλημέρα";
        // Greek letters force Unicode, so the counter uses the 70-per-SMS limit for these eight
        // characters.
        Assert.Equal("8 chars · 1 SMS · Unicode (Greek): 70 per SMS", s.Ui.Get<Label>("_counter").Text);
        s.Ui.Press("Send", () => s.Ui.Messages.Contains("Queued. It appears in the Outbox once the gateway confirms it."));
        Assert.Contains("Send this SMS to 6900000001 (Άλφα Αθηνά)?\n\nΚαλημέρα", s.Ui.Messages);
        // A successful send clears the message box.
        Assert.Equal("", text.Text);

        s.Ui.Wait(s.Api.CreateGroup("Ομάδα"));
        s.Ui.Do("ReloadGroups");
        s.Ui.Wait(s.Api.AddToGroup(Groups(s)[0].Id, [s.Rows[0].Id, s.Rows[1].Id], null));
        s.Ui.Do("ReloadGroups");
        s.Ui.Get<RadioButton>("_toGroups").Checked = true;
        s.Ui.Get<CheckedListBox>("_groupPick").SetItemChecked(0, true);
        s.Ui.Get<TextBox>("_campaignName").Text = "Προσφορά";
        text.Text = "Offer";
        s.Ui.Press("Send", () => s.Ui.Messages.Contains("Campaign \"Προσφορά\" queued for 2 recipient(s). Follow it in the Campaigns tab."));

        FilterTests.Pick(s.Ui.Get<MultiPick>("_fCity"), "Πάτρα");
        s.Ui.Do("ReloadContacts");
        // After ReloadContacts applies the city pick, this button switches the mode to filter, and
        // the info label counts the two matches.
        s.Ui.Press("Send SMS to all matching…", () => s.Ui.Get<RadioButton>("_toFilter").Checked);
        Assert.Equal("2 contacts · Πάτρα · active in ERP", s.Ui.Get<Label>("_filterInfo").Text);
        text.Text = "Patra";
        // A filter campaign gets a generated name starting with "Filter ", so only that start and
        // the count are matched.
        s.Ui.Press("Send", () => s.Ui.Messages.Any(m => m.StartsWith("Campaign \"Filter ") && m.Contains("queued for 2 recipient(s)")));
        // After a campaign send, the form moves to the tab at index 5, where the campaign list is
        // read.
        Assert.Equal(5, s.Ui.Get<TabControl>("_tabs").SelectedIndex);

        var campaigns = s.Ui.Get<ListView>("_campaigns");
        s.Ui.Do("ReloadCampaigns");
        // Single messages stay hidden until _showSingles is ticked, so only the two campaigns are
        // listed here.
        Assert.Equal(2, campaigns.Items.Count);
        Assert.Equal("Προσφορά", campaigns.Items[1].SubItems[2].Text);
        s.Ui.Get<CheckBox>("_showSingles").Checked = true;
        s.Ui.Until(() => campaigns.Items.Count == 3);
        // Sub-items 2, 4 and 10 of the third row give the single send's name, "1" and its text.
        Assert.Equal(["Single message", "1", "Καλημέρα"], new[] { 2, 4, 10 }.Select(i => campaigns.Items[2].SubItems[i].Text));
    }

    [Fact]
    public void Sending_asks_for_what_is_missing_before_calling_the_server()
    {
        using var ui = new Ui("http://127.0.0.1:9");
        var text = ui.Get<TextBox>("_text");
        // Each SendNow stops at the first missing thing with one message, so four calls give the
        // four messages in order, and the text is kept.
        ui.Do("SendNow");
        text.Text = "x";
        // A landline number is refused as not a Greek mobile.
        ui.Get<TextBox>("_number").Text = "2101234567";
        ui.Do("SendNow");
        ui.Get<RadioButton>("_toGroups").Checked = true;
        ui.Do("SendNow");
        ui.Get<RadioButton>("_toFilter").Checked = true;
        ui.Do("SendNow");
        Assert.Equal(["Type a message first.", "Enter a Greek mobile number (69…).", "Tick one or more groups.",
            "Choose the recipients in Contacts, then «Send SMS to all matching…»."], ui.Messages);
        Assert.Equal("x", text.Text);
    }

    [Fact]
    public void A_wrong_API_key_ends_in_the_settings_message()
    {
        using var server = new Server("secret");
        using var ui = new Ui(server.Url, "wrong");
        // Run gets the reload wrapped as a Func<Task> and turns the server's refusal of the key
        // into one settings message.
        ui.Do("Run", (Func<Task>)(() => (Task)ui.Call("ReloadGroups")!));
        Assert.Equal(["The server rejected the API key (Settings)."], ui.Messages);
    }
}
