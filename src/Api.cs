/*
 * Wraps the server's HTTP JSON API in typed async calls for the desktop client, and exports audit
 * entries to an Excel workbook. Api builds one HttpClient from the settings and stamps every
 * request with an optional API key and identity headers. Each endpoint goes through Get, Send or
 * Post, and each of those calls Check first, so an error status becomes an ApiException before any
 * body is read. Send hands back a JsonElement that callers ignore, read one count property from,
 * or deserialize with web-style options. AuditExport takes entries already fetched, writes a log
 * sheet and an info sheet, then saves the workbook.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ValsaVo.Desktop;

public sealed record ImportResult(int Rows, int MobilesFound, int Inserted, int Updated, int Deactivated, long PurchaseRows, string? Error);

/// <summary>One audit log entry.</summary>
public sealed record AuditEntry(long Id, string Ts, string User, string Machine, string Ip, string App, string Action, string Details);

/// <summary>Thrown when the server answers with an error status.</summary>
public sealed class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}

/// <summary>Typed client for the server's API.</summary>
public sealed class Api
{
    /// <summary>
    /// One client lives as long as this Api, so the default headers set in the constructor go out
    /// with every request.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>The server this client talks to, as the settings name it.</summary>
    public Uri BaseAddress => _http.BaseAddress!;

    public Api(ClientSettings s)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(s.ServerUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(10)
        };
        // The key header is sent only when a key is set; a 401 reply is then reported by Check as
        // the settings message.
        if (!string.IsNullOrEmpty(s.ApiKey))
            _http.DefaultRequestHeaders.Add("X-Api-Key", s.ApiKey);
        // Who this desktop session is — the server logs every action with these.
        _http.DefaultRequestHeaders.Add("X-Client-User",
            Uri.EscapeDataString($"{Environment.UserDomainName}\\{Environment.UserName}"));
        // Values are URI-escaped so that non-ASCII domain, user or machine names are still valid
        // header text.
        _http.DefaultRequestHeaders.Add("X-Client-Machine", Uri.EscapeDataString(Environment.MachineName));
        // Build metadata after '+' is dropped, so "1.2.3+abc" is sent as "ValsaVo 1.2.3", escaped.
        _http.DefaultRequestHeaders.Add("X-Client-App",
            Uri.EscapeDataString($"ValsaVo {Application.ProductVersion.Split('+')[0]}"));
    }

    /// <summary>
    /// The status is checked before deserializing; the null-forgiving operator means a JSON "null"
    /// body comes back as null despite the non-nullable type.
    /// </summary>
    private async Task<T> Get<T>(string url)
    {
        using var r = await _http.GetAsync(url);
        await Check(r);
        return (await r.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Content is attached only when a body is given. An empty reply yields a default JsonElement
    /// (ValueKind Undefined), on which GetProperty would throw, so only calls whose server reply
    /// carries JSON read properties from it.
    /// </summary>
    private async Task<JsonElement> Send(HttpMethod m, string url, object? body = null)
    {
        using var req = new HttpRequestMessage(m, url)
        {
            Content = body == null ? null : JsonContent.Create(body)
        };
        using var r = await _http.SendAsync(req);
        await Check(r);
        var text = await r.Content.ReadAsStringAsync();
        return text.Length == 0
            ? default
            : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// The message starts as the status line, e.g. "404 Not Found". A string "error" property in a
    /// JSON body replaces it, and a body that is not JSON leaves it unchanged.
    /// </summary>
    private static async Task Check(HttpResponseMessage r)
    {
        if (r.IsSuccessStatusCode)
            return;
        var msg = $"{(int)r.StatusCode} {r.ReasonPhrase}";
        try
        {
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("error", out var e))
                msg = e.GetString() ?? msg;
        }
        catch (JsonException)
        {
        }

        // A 401 always ends with this fixed text, whatever message the server sent.
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            msg = "The server rejected the API key (Settings).";
        throw new ApiException(msg);
    }

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching when Send results are
    /// deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Null becomes empty, so the query still carries the key, e.g. "family=&amp;subfamily=".
    /// </summary>
    private static string Q(string? s) => Uri.EscapeDataString(s ?? "");

    // ---- endpoints ----
    public Task<Status> Status() => Get<Status>("api/status");

    public Task<List<Message>> Messages(long afterVer) =>
        Get<List<Message>>($"api/messages?afterVer={afterVer}");

    /// <summary>
    /// Paging and sort options travel in the POST body next to the filter rather than in the query
    /// string.
    /// </summary>
    public async Task<ContactPage> Contacts(ContactFilter f, int limit = 5000, int offset = 0,
        string? sort = null, bool desc = false)
    {
        var r = await Send(HttpMethod.Post, "api/contacts/search",
            new { filter = f, limit, offset, sort, desc });
        return JsonSerializer.Deserialize<ContactPage>(r, Json)!;
    }

    public async Task<int> CountContacts(ContactFilter f)
    {
        // Counted on the server for the given filter.
        var r = await Send(HttpMethod.Post, "api/contacts/count", f);
        return r.GetProperty("total").GetInt32();
    }

    /// <summary>Facet distribution over the contacts.</summary>
    public Task<Dictionary<string, List<Facet>>> Facets() =>
        Get<Dictionary<string, List<Facet>>>("api/contacts/facets");

    /// <summary>Purchase facets for the given family and subfamily.</summary>
    public Task<Dictionary<string, List<Facet>>> PurchaseFacets(string? family, string? subfamily) =>
        Get<Dictionary<string, List<Facet>>>($"api/purchases/facets?family={Q(family)}&subfamily={Q(subfamily)}");

    public Task<List<Purchase>> Purchases(long contactId) =>
        Get<List<Purchase>>($"api/contacts/{contactId}/purchases");

    public Task AddContact(string number, string name) =>
        Send(HttpMethod.Post, "api/contacts", new { number, name });

    public Task UpdateContact(long id, string number, string name) =>
        Send(HttpMethod.Put, $"api/contacts/{id}", new { number, name });

    public Task DeleteContact(long id) => Send(HttpMethod.Delete, $"api/contacts/{id}");

    public Task<ImportResult> Import() => Post<ImportResult>("api/import");

    public Task<List<Group>> Groups() => Get<List<Group>>("api/groups");

    public Task CreateGroup(string name) => Send(HttpMethod.Post, "api/groups", new { name });

    public Task RenameGroup(long id, string name) => Send(HttpMethod.Post, $"api/groups/{id}/rename", new { name });

    public Task DeleteGroup(long id) => Send(HttpMethod.Delete, $"api/groups/{id}");

    public Task<List<Contact>> Members(long id) => Get<List<Contact>>($"api/groups/{id}/members");

    /// <summary>
    /// Both ids and filter are serialized, with either one possibly null; the reply's "added" count
    /// is returned.
    /// </summary>
    public async Task<int> AddToGroup(long id, long[]? contactIds, ContactFilter? filter)
    {
        var r = await Send(HttpMethod.Post, $"api/groups/{id}/add",
            new { contactIds, filter });
        return r.GetProperty("added").GetInt32();
    }

    public Task RemoveFromGroup(long groupId, long contactId) =>
        Send(HttpMethod.Post, $"api/groups/{groupId}/remove", new { contactId });

    public Task SendSingle(string number, string name, string text) =>
        Send(HttpMethod.Post, "api/send", new { number, name, text });

    /// <summary>
    /// The reply's "queued" count is returned.
    /// </summary>
    public async Task<int> SendCampaign(string name, string text, long[] groupIds, ContactFilter? filter = null)
    {
        var r = await Send(HttpMethod.Post, "api/campaign",
            new { name, text, groupIds, filter });
        return r.GetProperty("queued").GetInt32();
    }

    public Task<List<Campaign>> Campaigns() => Get<List<Campaign>>("api/campaigns");

    public Task CancelCampaign(long id) => Send(HttpMethod.Post, $"api/campaigns/{id}/cancel");

    public Task<CampaignDetail> CampaignDetail(long id) => Get<CampaignDetail>($"api/campaigns/{id}");

    /// <summary>Record the desktop session opening on the server.</summary>
    public Task Hello() => Send(HttpMethod.Post, "api/session/hello");

    public Task Bye(string reason) => Send(HttpMethod.Post, "api/session/bye", new { reason });

    public Task<List<AuditEntry>> Audit(string? search, int limit = 2000) =>
        Get<List<AuditEntry>>($"api/audit?search={Q(search)}&limit={limit}");

    /// <summary>
    /// Posts without a body and reads the typed reply, for endpoints that need no input.
    /// </summary>
    private async Task<T> Post<T>(string url)
    {
        using var r = await _http.PostAsync(url, null);
        await Check(r);
        return (await r.Content.ReadFromJsonAsync<T>())!;
    }
}

/// <summary>Excel export of the activity log.</summary>
public static class AuditExport
{
    /// <summary>
    /// The search must be non-null, because its Length is read for the info sheet.
    /// </summary>
    public static void Write(string path, IReadOnlyList<AuditEntry> rows, string search)
    {
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.Worksheets.Add(L.T("Log"));
        var headers = new[] { L.T("Time"), L.T("User"), L.T("Computer"), "IP", L.T("App"), L.T("Action"), L.T("Details") };
        for (var c = 0; c < headers.Length; c++)
            ws.Cell(1, c + 1).Value = headers[c];
        // Data rows start at row 2, under the header row.
        var r = 2;
        foreach (var x in rows)
        {
            // Timestamps that parse are stored as dates, so the column format set below applies to
            // them; the rest stay as raw text.
            if (DateTime.TryParse(x.Ts, out var d))
                ws.Cell(r, 1).Value = d;
            else
                ws.Cell(r, 1).Value = x.Ts;
            ws.Cell(r, 2).Value = x.User;
            ws.Cell(r, 3).Value = x.Machine;
            ws.Cell(r, 4).Value = x.Ip;
            ws.Cell(r, 5).Value = x.App;
            ws.Cell(r, 6).Value = L.Action(x.Action);
            ws.Cell(r, 7).Value = L.AuditDetails(x.Details);
            r++;
        }

        ws.Column(1).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
        var head = ws.Row(1);
        head.Style.Font.Bold = true;
        head.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
        head.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromColor(Theme.Brand);
        ws.SheetView.FreezeRows(1);
        // The filter range covers the header plus all data, e.g. 3 entries give A1:G4. It is
        // skipped when the list is empty.
        if (rows.Count > 0) ws.Range(1, 1, rows.Count + 1, headers.Length).SetAutoFilter();
        ws.Columns(1, 6).AdjustToContents();
        // Details get a fixed width with wrapping rather than autofit, so long text grows in
        // height instead of width.
        ws.Column(7).Width = 100;
        ws.Column(7).Style.Alignment.WrapText = true;

        var info = wb.Worksheets.Add(L.T("Info"));
        info.Cell(1, 1).Value = L.T("Exported");
        info.Cell(1, 2).Value = DateTime.Now;
        info.Cell(1, 2).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
        // An empty search is shown as the localized "(none)".
        info.Cell(2, 1).Value = L.T("Search"); info.Cell(2, 2).Value = search.Length > 0 ? search : L.T("(none)");
        info.Cell(3, 1).Value = L.T("Entries"); info.Cell(3, 2).Value = rows.Count;
        info.Cell(4, 1).Value = L.T("By"); info.Cell(4, 2).Value = $"{Environment.UserDomainName}\\{Environment.UserName} @ {Environment.MachineName}";
        info.Column(1).Style.Font.Bold = true;
        info.Columns(1, 2).AdjustToContents();
        wb.SaveAs(path);
    }
}
