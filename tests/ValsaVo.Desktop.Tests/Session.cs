namespace ValsaVo.Desktop.Tests;

/// <summary>The server stand-in with this project's ERP file imported through Refresh from ERP, and the form showing it.</summary>
public sealed class Session : IDisposable
{
    public Server Server { get; }
    public Ui Ui { get; }

    public Session(string? apiKey = null)
    {
        Server = new Server(apiKey);
        Ui = new Ui(Server.Url, apiKey);
        // Shown, as the program shows it: the list selects only once it has a window, and the
        // first load runs.
        Ui.Form.Show();
        Ui.Get<TabControl>("_tabs").SelectedIndex = 3;
        Ui.Until(() => Ui.Get<Label>("_cPageOf").Text.Length > 0);
        Ui.Pause(500);
        Ui.Press("Refresh from ERP", () => Rows.Count == 4);
    }

    public List<Contact> Rows => Ui.Get<List<Contact>>("_contactRows");
    public string[] Names => [.. Rows.Select(c => c.Name)];
    public Api Api => Ui.Get<Api>("_api");

    /// <summary>Selects these rows of the contact list, as clicks on them do.</summary>
    public void Select(params int[] rows)
    {
        var list = Ui.Get<ListView>("_contacts");
        list.SelectedIndices.Clear();
        foreach (var i in rows) list.SelectedIndices.Add(i);
    }

    public void Dispose()
    {
        Ui.Dispose();
        Server.Dispose();
    }
}
