/*
 * Exercises the inbox, outbox, campaign and log views of the main form against the local server
 * started by Session. Messages are sent or queued through the form's Api, and the message loop is
 * pumped until the view catches up. A received SMS is faked by appending a tab-separated line to
 * the server's incoming file. The log test also writes a workbook with ClosedXML to a temporary
 * path and deletes it afterwards.
 */
using ClosedXML.Excel;

namespace ValsaVo.Desktop.Tests;

public class MessagesTests
{
    /// <summary>
    /// Sub-item 0 is the item's own text, so from = 1 starts at the first column after it.
    /// </summary>
    private static string[] Cells(ListViewItem item, int from, int count) =>
        [.. item.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(from).Take(count).Select(x => x.Text)];

    [Fact]
    public void A_single_SMS_shows_in_Outbox_and_turns_sent_and_the_session_is_logged()
    {
        using var s = new Session();
        s.Ui.Wait(s.Api.SendSingle("6900000001", "Άλφα Αθηνά", "Γεια"));
        var outbox = s.Ui.Get<ListView>("_outbox");
        // Waits until sub-item 4 reads sent, not only until the row exists.
        s.Ui.Until(() => outbox.Items.Count == 1 && outbox.Items[0].SubItems[4].Text == "sent");
        Assert.Equal(["6900000001", "Άλφα Αθηνά", "Γεια", "sent", "Single message"], Cells(outbox.Items[0], 1, 5));
        Assert.Equal("Connected to modem (stand-in) · watching for SMS   ·   5 contacts   ·   send queue empty", s.Ui.Get<Label>("_status").Text);

        // Closing the form records client.disconnect with the Exit reason, next to the
        // client.connect from startup.
        s.Ui.Form.Close();
        var log = s.Ui.Wait(s.Api.Audit(null));
        Assert.Contains(log, a => a.Action == "client.connect");
        Assert.Contains(log, a => a.Action == "client.disconnect" && a.Details == "app closed (Exit)");
    }

    [Fact]
    public void A_received_SMS_shows_in_Inbox_and_Reply_opens_Send_SMS_on_its_number()
    {
        using var s = new Session();
        // A number, a tab, a text and a newline appended here come back as a received SMS, and the
        // inbox matches the number to a contact name.
        File.AppendAllText(s.Server.Incoming, "6900000002\tΘέλω προσφορά\n");
        var inbox = s.Ui.Get<ListView>("_inbox");
        s.Ui.Until(() => inbox.Items.Count == 1);
        Assert.Equal(["6900000002", "Βήτα Βασίλης", "Θέλω προσφορά"], Cells(inbox.Items[0], 1, 3));

        var tabs = s.Ui.Get<TabControl>("_tabs");
        tabs.SelectedIndex = 0;
        inbox.Items[0].Selected = true;
        // Reply needs a selected inbox row; it opens the tab at index 2 in one-number mode with
        // the sender's number.
        s.Ui.Press("Reply", () => tabs.SelectedIndex == 2);
        Assert.Equal("6900000002", s.Ui.Get<TextBox>("_number").Text);
        Assert.True(s.Ui.Get<RadioButton>("_toOne").Checked);
    }

    [Fact]
    public void Cancel_stops_a_campaign_s_pending_recipients_and_its_detail_lists_them()
    {
        using var s = new Session();
        // Active: true makes all five contacts recipients, and SendCampaign returns that count.
        Assert.Equal(5, s.Ui.Wait(s.Api.SendCampaign("Μεγάλη", "Κείμενο", [], new ContactFilter(Active: true))));
        var campaigns = s.Ui.Get<ListView>("_campaigns");
        s.Ui.Get<TabControl>("_tabs").SelectedIndex = 5;
        s.Ui.Until(() => campaigns.Items.Count == 1);
        campaigns.Items[0].Selected = true;
        // Cancel asks first, quoting the name and the unsent count; once confirmed, sub-item 7
        // drops to 0.
        s.Ui.Press("Cancel campaign", () => campaigns.Items[0].SubItems[3].Text == "cancelled");
        Assert.StartsWith("Cancel \"Μεγάλη\"? ", s.Ui.Messages.Last());
        Assert.EndsWith(" unsent message(s) will not be sent.", s.Ui.Messages.Last());
        Assert.Equal("0", campaigns.Items[0].SubItems[7].Text);

        campaigns.Items[0].Selected = true;
        // ListView has no public way to raise a double-click, so the protected OnDoubleClick is
        // invoked; the timer reads the detail dialog it opens and closes it.
        typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(campaigns, [EventArgs.Empty]);
        s.Ui.Until(() => s.Ui.Dialogs.Count == 1);
        var detail = s.Ui.Dialogs[0];
        Assert.Equal(5, detail.Rows.Length);
        Assert.Contains(detail.Rows, r => r[1] == "Ζήτα Ζωή" && r[2] == "cancelled" && r[4] == "0");
        Assert.Contains(detail.Labels, l => l.Contains("Status: cancelled\n") && l.Contains("\nRecipients: 5\n") && l.EndsWith("\nMessage: Κείμενο"));
    }

    [Fact]
    public void Log_search_narrows_the_entries_and_the_export_writes_them_to_a_workbook()
    {
        using var s = new Session();
        s.Ui.Wait(s.Api.SendSingle("6900000003", "", "Γεια"));
        var log = s.Ui.Get<ListView>("_log");
        s.Ui.Get<TabControl>("_tabs").SelectedIndex = 6;
        // At least four entries exist before the search, so dropping to one shows that the search
        // narrows the list.
        s.Ui.Until(() => log.Items.Count >= 4);
        s.Ui.Get<TextBox>("_logSearch").Text = "6900000003";
        s.Ui.Until(() => log.Items.Count == 1);
        Assert.Equal(["sms.send", "to 6900000003: Γεια"], Cells(log.Items[0], 5, 2));

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        // The save dialog takes this path from the queue.
        s.Ui.Answers.Enqueue(path);
        s.Ui.Press("Export to Excel…", () => s.Ui.Messages.Contains("Exported 1 log entries to\n" + path));
        using (var book = new XLWorkbook(path))
        {
            var sheet = book.Worksheet("Log");
            // Row 1 holds the seven headers and row 2 the one matching entry; an empty row 3 shows
            // only filtered entries were written, and the Info sheet keeps the search text.
            Assert.Equal(["Time", "User", "Computer", "IP", "App", "Action", "Details"], Enumerable.Range(1, 7).Select(c => sheet.Cell(1, c).GetString()));
            Assert.Equal(["sms.send", "to 6900000003: Γεια"], new[] { sheet.Cell(2, 6).GetString(), sheet.Cell(2, 7).GetString() });
            Assert.True(sheet.Cell(3, 1).IsEmpty());
            Assert.Equal("6900000003", book.Worksheet("Info").Cell(2, 2).GetString());
        }
        File.Delete(path);
    }
}
