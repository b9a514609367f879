// Stands in for the SMS server, with its ERP link and GSM modem: the routes that the desktop's Api
// calls, in memory, JSON in camelCase.
//   dotnet run --project stubs/SmsServer -- --urls http://127.0.0.1:5080 [--erp FILE] [--api-key KEY] [--incoming FILE]
using SmsServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var store = new Store(app.Configuration["erp"] ?? Path.Combine(AppContext.BaseDirectory, "erp.json"));
var apiKey = app.Configuration["api-key"];
var incoming = app.Configuration["incoming"];
const string Modem = "(stand-in)";

Caller Who(HttpContext ctx)
{
    string Header(string name) => Uri.UnescapeDataString(ctx.Request.Headers[name].ToString());
    return new Caller(Header("X-Client-User"), Header("X-Client-Machine"), ctx.Connection.RemoteIpAddress?.ToString() ?? "", Header("X-Client-App"));
}

var server = new Caller("", Environment.MachineName, "", "SmsServer");
store.Audit(server, "server.start", "service started");
store.Audit(server, "gateway.connect", $"Connected to modem {Modem} · watching for SMS");

app.Use(async (ctx, next) =>
{
    if (!string.IsNullOrEmpty(apiKey) && ctx.Request.Headers["X-Api-Key"] != apiKey)
    {
        store.Audit(Who(ctx), "rejected", "wrong or missing API key");
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { error = "wrong or missing API key" });
        return;
    }
    try { await next(ctx); }
    catch (Refusal r)
    {
        ctx.Response.StatusCode = r.Status;
        await ctx.Response.WriteAsJsonAsync(new { error = r.Message });
    }
});

app.MapGet("api/status", () => store.Status(Modem));
app.MapGet("api/messages", (long afterVer) => store.Messages(afterVer));
app.MapPost("api/session/hello", (HttpContext ctx) => store.Audit(Who(ctx), "client.connect", "app started"));
app.MapPost("api/session/bye", (HttpContext ctx, ByeBody b) => store.Audit(Who(ctx), "client.disconnect", $"app closed ({b.Reason})"));
app.MapGet("api/audit", (string? search, int? limit) => store.AuditLog(search, limit ?? 2000));

app.MapPost("api/import", (HttpContext ctx) => store.Import(Who(ctx)));
app.MapPost("api/contacts/search", (SearchRequest r) => store.Search(r.Filter ?? new ContactFilter(null, null, null, null, null, null, null, null, null, null, null),
    r.Limit, r.Offset, r.Sort, r.Desc));
app.MapPost("api/contacts/count", (ContactFilter f) => new { total = store.Find(f).Count });
app.MapGet("api/contacts/facets", () => store.Facets());
app.MapGet("api/purchases/facets", (string? family, string? subfamily) => store.PurchaseFacets(family, subfamily));
app.MapGet("api/contacts/{id:long}/purchases", (long id) => store.Purchases(id));
app.MapPost("api/contacts", (HttpContext ctx, ContactBody b) => store.AddContact(Who(ctx), b.Number, b.Name));
app.MapPut("api/contacts/{id:long}", (HttpContext ctx, long id, ContactBody b) => store.UpdateContact(Who(ctx), id, b.Number, b.Name));
app.MapDelete("api/contacts/{id:long}", (HttpContext ctx, long id) => store.DeleteContact(Who(ctx), id));

app.MapGet("api/groups", () => store.Groups());
app.MapPost("api/groups", (HttpContext ctx, Named b) => store.CreateGroup(Who(ctx), b.Name));
app.MapPost("api/groups/{id:long}/rename", (HttpContext ctx, long id, Named b) => store.RenameGroup(Who(ctx), id, b.Name));
app.MapDelete("api/groups/{id:long}", (HttpContext ctx, long id) => store.DeleteGroup(Who(ctx), id));
app.MapGet("api/groups/{id:long}/members", (long id) => store.Members(id));
app.MapPost("api/groups/{id:long}/add", (HttpContext ctx, long id, AddBody b) => new { added = store.AddToGroup(Who(ctx), id, b.ContactIds, b.Filter) });
app.MapPost("api/groups/{id:long}/remove", (HttpContext ctx, long id, RemoveBody b) => store.RemoveFromGroup(Who(ctx), id, b.ContactId));

app.MapPost("api/send", (HttpContext ctx, SendBody b) => store.SendSingle(Who(ctx), b.Number, b.Name, b.Text));
app.MapPost("api/campaign", (HttpContext ctx, CampaignBody b) => new { queued = store.SendCampaign(Who(ctx), b.Name, b.Text, b.GroupIds, b.Filter) });
app.MapGet("api/campaigns", () => store.Campaigns());
app.MapGet("api/campaigns/{id:long}", (long id) => store.CampaignDetail(id));
app.MapPost("api/campaigns/{id:long}/cancel", (HttpContext ctx, long id) => store.CancelCampaign(Who(ctx), id));

// The modem: about once a second it sends the oldest queued message, and each new line
// "number<TAB>text" of the incoming file arrives as a received SMS.
_ = Task.Run(async () =>
{
    long read = incoming is not null && File.Exists(incoming) ? new FileInfo(incoming).Length : 0;
    while (true)
    {
        await Task.Delay(1000);
        store.SendNext();
        if (incoming is null || !File.Exists(incoming)) continue;
        using var file = new FileStream(incoming, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (file.Length <= read) continue;
        file.Position = read;
        var text = new StreamReader(file).ReadToEnd();
        // Only whole lines are taken; a line still being written waits for the next round.
        var whole = text[..(text.LastIndexOf('\n') + 1)];
        read += System.Text.Encoding.UTF8.GetByteCount(whole);
        foreach (var line in whole.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            if (line.TrimEnd('\r').Split('\t', 2) is [var number, var message]) store.Receive(number, message);
    }
});

app.Run();

record ByeBody(string? Reason);
record Named(string? Name);
record ContactBody(string? Number, string? Name);
record SearchRequest(ContactFilter? Filter, int Limit, int Offset, string? Sort, bool Desc);
record AddBody(long[]? ContactIds, ContactFilter? Filter);
record RemoveBody(long ContactId);
record SendBody(string? Number, string? Name, string? Text);
record CampaignBody(string? Name, string? Text, long[]? GroupIds, ContactFilter? Filter);
