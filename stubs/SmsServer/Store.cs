// Stands in for the SMS server: its contacts, groups, campaigns, messages and audit log, kept in
// memory, with the ERP import and the modem's send and receive.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SmsServer;

/// <summary>A request the server turns down; the client gets the status and {"error": message}.</summary>
public sealed class Refusal(string message, int status = 400) : Exception(message)
{
    public int Status => status;
}

public sealed class Contact
{
    public long Id { get; set; }
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Afm { get; set; } = "";
    public string Source { get; set; } = "erp";
    public string Origin { get; set; } = "";
    public bool Active { get; set; } = true;
    public string FirstSeen { get; set; } = "";
    public string Code { get; set; } = "";
    public string Email { get; set; } = "";
    public string CustomerType { get; set; } = "";
    public string PersonGroup { get; set; } = "";
    public string PersonCategory { get; set; } = "";
    public string Profession { get; set; } = "";
    public string Sex { get; set; } = "";
    public string PersonKind { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string Area { get; set; } = "";
    public string Zip { get; set; } = "";
    public string Prefecture { get; set; } = "";
    public string Region { get; set; } = "";
    public bool ErpActive { get; set; } = true;
    public string GdprDate { get; set; } = "";
    public string FirstPurchase { get; set; } = "";
    public string LastPurchase { get; set; } = "";
    public int Purchases { get; set; }
    public decimal TotalAmount { get; set; }
    [JsonIgnore] public List<PurchaseLine> Lines { get; set; } = [];
}

public sealed record PurchaseLine(string Family, string? Subfamily, string? Category, string? Brand, string Store,
    string? FirstDate, string? LastDate, int Documents, decimal Amount, string? Range);

/// <summary>One purchase document of a customer in the ERP file.</summary>
public sealed record ErpPurchase(string Date, string Store, string Family, string? Subfamily, string? Category, string? Brand,
    string? Range, decimal Amount);

public sealed record PurchaseFilter(string? Family, string? Subfamily, string? Category, string? Brand, string? Store,
    string? From, string? To, string? Range);

public sealed record ContactFilter(string? Search, Dictionary<string, string>? Fields, bool? ErpActive, bool? Active,
    string? Source, bool? Gdpr, string? LastPurchaseFrom, string? LastPurchaseTo, decimal? MinTotal,
    PurchaseFilter? Bought, PurchaseFilter? NotBought);

public sealed class Group
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public HashSet<long> Members { get; } = [];
}

public sealed class Message
{
    public long Id { get; set; }
    public long Ver { get; set; }
    public string Time { get; set; } = "";
    public string Direction { get; set; } = "out";
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public string Status { get; set; } = "queued";
    public long? CampaignId { get; set; }
    [JsonIgnore] public string? SentAt { get; set; }
    [JsonIgnore] public int Attempts { get; set; }
    [JsonIgnore] public string? Error { get; set; }
}

public sealed class Campaign
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Created { get; set; } = "";
    public string Text { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public string CreatedIp { get; set; } = "";
    public bool Cancelled { get; set; }
    public List<Message> Messages { get; } = [];
}

public sealed record AuditEntry(long Id, string Ts, string User, string Machine, string Ip, string App, string Action, string Details);

/// <summary>Who made a request, as the client's X-Client-* headers and its address say.</summary>
public sealed record Caller(string User, string Machine, string Ip, string App);

public sealed class Store(string erpFile)
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private static readonly CompareInfo Greek = CultureInfo.GetCultureInfo("el-GR").CompareInfo;
    private static readonly string[] FacetKeys = ["customerType", "personGroup", "personCategory", "profession", "sex", "personKind",
        "region", "prefecture", "city", "area", "zip"];

    private readonly List<Contact> _contacts = [];
    private readonly List<Group> _groups = [];
    private readonly List<Campaign> _campaigns = [];
    private readonly List<Message> _messages = [];
    private readonly List<AuditEntry> _audit = [];
    private long _nextId, _maxVer;
    private DateTime? _lastEvent;
    private int _importing;

    public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    private long NextId() => ++_nextId;

    /// <summary>A Greek mobile as ten digits from 69, with spaces and +30/0030 allowed; else null.</summary>
    public static string? Mobile(string? raw) =>
        Regex.Match(Regex.Replace(raw ?? "", @"\s", ""), @"^(?:\+30|0030)?(69\d{8})$") is { Success: true } m ? m.Groups[1].Value : null;

    private static bool Contains(string? text, string query) =>
        Greek.IndexOf(text ?? "", query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    // A contact's property by the camelCase key the client sends.
    private static System.Reflection.PropertyInfo? Property(string key) =>
        typeof(Contact).GetProperty(key, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

    private static string Field(Contact c, string key) => Property(key)?.GetValue(c)?.ToString() ?? "";

    // A multi-valued pick holds its values one per line; null or empty is no condition.
    private static bool AnyOf(string? picks, string? value) =>
        string.IsNullOrEmpty(picks) || picks.Split('\n').Contains(value ?? "");

    public void Audit(Caller who, string action, string details)
    {
        lock (this) _audit.Add(new AuditEntry(_audit.Count + 1, Now(), who.User, who.Machine, who.Ip, who.App, action, details));
    }

    public List<AuditEntry> AuditLog(string? search, int limit)
    {
        lock (this)
            return _audit.AsEnumerable().Reverse()
                .Where(a => string.IsNullOrEmpty(search) || new[] { a.Ts, a.User, a.Machine, a.Ip, a.App, a.Action, a.Details }.Any(x => Contains(x, search)))
                .Take(limit).ToList();
    }

    // ---- ERP import ----

    public object Import(Caller who)
    {
        if (Interlocked.Exchange(ref _importing, 1) == 1) throw new Refusal("An import is already running.", 409);
        try
        {
            List<JsonElement> customers;
            try { customers = JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(erpFile))!; }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                return new { rows = 0, mobilesFound = 0, inserted = 0, updated = 0, deactivated = 0, purchaseRows = 0L, error = e.Message };
            }
            lock (this)
            {
                int inserted = 0, updated = 0, deactivated = 0;
                long purchaseRows = 0;
                var found = new HashSet<string>();
                foreach (var row in customers)
                {
                    var number = Mobile(row.TryGetProperty("mobile", out var m) ? m.GetString() : null);
                    var docs = row.TryGetProperty("documents", out var p) ? p.Deserialize<List<ErpPurchase>>(Web)! : [];
                    purchaseRows += docs.Count;
                    if (number is null) continue;
                    var fresh = row.Deserialize<Contact>(Web)!;
                    var old = _contacts.Find(c => c.Number == number);
                    // A mobile met again later in the same file is neither new nor updated twice.
                    var firstInFile = found.Add(number);
                    if (old is null) { fresh.Id = NextId(); fresh.FirstSeen = Now(); _contacts.Add(fresh); inserted++; }
                    else
                    {
                        fresh.Id = old.Id;
                        fresh.FirstSeen = old.FirstSeen;
                        _contacts[_contacts.IndexOf(old)] = fresh;
                        if (firstInFile) updated++;
                    }
                    fresh.Number = number;
                    fresh.Source = "erp";
                    fresh.Origin = "ERP " + fresh.Code;
                    fresh.Active = true;
                    fresh.Lines = docs.GroupBy(d => (d.Family, d.Subfamily, d.Category, d.Brand, d.Range, d.Store))
                        .Select(g => new PurchaseLine(g.Key.Family, g.Key.Subfamily, g.Key.Category, g.Key.Brand, g.Key.Store,
                            g.Min(d => d.Date), g.Max(d => d.Date), g.Count(), g.Sum(d => d.Amount), g.Key.Range)).ToList();
                    fresh.Purchases = docs.Count;
                    fresh.TotalAmount = docs.Sum(d => d.Amount);
                    fresh.FirstPurchase = docs.Select(d => d.Date).DefaultIfEmpty("").Min()!;
                    fresh.LastPurchase = docs.Select(d => d.Date).DefaultIfEmpty("").Max()!;
                }
                // ERP contacts that the ERP no longer has stay, inactive, so they are not messaged.
                foreach (var c in _contacts.Where(c => c.Source == "erp" && c.Active && !found.Contains(c.Number)))
                {
                    c.Active = false;
                    deactivated++;
                }
                Audit(who, "import", $"{customers.Count} customers, {found.Count} mobiles, {inserted} new, {updated} updated, {deactivated} deactivated, {purchaseRows} purchase rows");
                return new { rows = customers.Count, mobilesFound = found.Count, inserted, updated, deactivated, purchaseRows, error = (string?)null };
            }
        }
        finally { _importing = 0; }
    }

    // ---- contacts ----

    private static bool Matches(Contact c, ContactFilter f)
    {
        var q = f.Search?.Trim();
        if (!string.IsNullOrEmpty(q) && !new[] { c.Name, c.Number, c.Afm, c.Email, c.Code }.Any(x => Contains(x, q))) return false;
        if (f.Fields?.Any(kv => !AnyOf(kv.Value, Field(c, kv.Key))) == true) return false;
        if (f.ErpActive is { } erp && c.ErpActive != erp) return false;
        if (f.Active is { } active && c.Active != active) return false;
        if (f.Source is { } source && c.Source != source) return false;
        if (f.Gdpr is { } gdpr && (c.GdprDate.Length > 0) != gdpr) return false;
        if (f.LastPurchaseFrom is { } from && (c.LastPurchase.Length == 0 || string.CompareOrdinal(c.LastPurchase, from) < 0)) return false;
        if (f.LastPurchaseTo is { } to && (c.LastPurchase.Length == 0 || string.CompareOrdinal(c.LastPurchase, to) > 0)) return false;
        if (f.MinTotal is { } min && c.TotalAmount < min) return false;
        if (f.Bought is { } b && !c.Lines.Any(l => Bought(l, b))) return false;
        if (f.NotBought is { Family: { } families } && c.Lines.Any(l => AnyOf(families, l.Family))) return false;
        return true;
    }

    // A purchase line matches when every set criterion holds and its dates overlap From–To.
    private static bool Bought(PurchaseLine l, PurchaseFilter b) =>
        AnyOf(b.Family, l.Family) && AnyOf(b.Subfamily, l.Subfamily) && AnyOf(b.Category, l.Category) && AnyOf(b.Brand, l.Brand)
        && AnyOf(b.Range, l.Range) && AnyOf(b.Store, l.Store)
        && (b.From is null || string.CompareOrdinal(l.LastDate, b.From) >= 0)
        && (b.To is null || string.CompareOrdinal(l.FirstDate, b.To) <= 0);

    public List<Contact> Find(ContactFilter? f)
    {
        lock (this) return f is null ? [] : _contacts.Where(c => Matches(c, f)).ToList();
    }

    public object Search(ContactFilter f, int limit, int offset, string? sort, bool desc)
    {
        var all = Find(f);
        var property = Property(string.IsNullOrEmpty(sort) ? "name" : sort);
        var comparer = Comparer<object>.Create((a, b) => a is string x && b is string y
            ? Greek.Compare(x, y, CompareOptions.IgnoreCase) : Comparer<object>.Default.Compare(a, b));
        var sorted = all.OrderBy(c => property?.GetValue(c) ?? "", comparer).ThenBy(c => c.Id).ToList();
        if (desc) sorted.Reverse();
        return new { total = all.Count, items = sorted.Skip(offset).Take(limit).ToList() };
    }

    private static List<object> Counts(IEnumerable<string?> values) =>
        [.. values.Where(v => !string.IsNullOrWhiteSpace(v)).GroupBy(v => v!).OrderByDescending(g => g.Count())
            .Select(g => (object)new { value = g.Key, count = g.Count() })];

    public Dictionary<string, List<object>> Facets()
    {
        lock (this) return FacetKeys.ToDictionary(k => k, k => Counts(_contacts.Select(c => Field(c, k))));
    }

    /// <summary>Values of the purchase lines, counted by contact; the lower levels only under the family and subfamily given.</summary>
    public Dictionary<string, List<object>> PurchaseFacets(string? family, string? subfamily)
    {
        lock (this)
        {
            var lines = _contacts.SelectMany(c => c.Lines.Select(l => (c.Id, l))).ToList();
            var inFamily = lines.Where(x => AnyOf(family, x.l.Family)).ToList();
            var inSub = inFamily.Where(x => AnyOf(subfamily, x.l.Subfamily)).ToList();
            List<object> By(IEnumerable<(long Id, PurchaseLine l)> rows, Func<PurchaseLine, string?> value) =>
                Counts(rows.DistinctBy(x => (x.Id, value(x.l))).Select(x => value(x.l)));
            return new()
            {
                ["family"] = By(lines, l => l.Family),
                ["subfamily"] = By(inFamily, l => l.Subfamily),
                ["category"] = By(inSub, l => l.Category),
                ["brand"] = By(inSub, l => l.Brand),
                ["range"] = By(inSub, l => l.Range),
                ["store"] = By(inSub, l => l.Store),
            };
        }
    }

    public List<PurchaseLine> Purchases(long id)
    {
        lock (this) return Contact(id).Lines.OrderByDescending(l => l.LastDate).ToList();
    }

    private Contact Contact(long id) => _contacts.Find(c => c.Id == id) ?? throw new Refusal("Contact not found.", 404);

    public void AddContact(Caller who, string? number, string? name)
    {
        lock (this)
        {
            var n = Mobile(number) ?? throw new Refusal("Not a valid Greek mobile (69…).");
            if (_contacts.Find(c => c.Number == n) is { } old)
                throw new Refusal($"This number is already in the contacts as «{old.Name}». "
                    + (old.Source == "manual" ? "Edit that contact instead." : "ERP contacts are changed in the ERP."), 409);
            _contacts.Add(new Contact { Id = NextId(), Number = n, Name = name ?? "", Source = "manual", Origin = who.User, FirstSeen = Now() });
            Audit(who, "contact.add", $"{n} {name}");
        }
    }

    public void UpdateContact(Caller who, long id, string? number, string? name)
    {
        lock (this)
        {
            var c = Contact(id);
            if (c.Source != "manual") throw new Refusal("ERP contacts are changed in the ERP.");
            var n = Mobile(number) ?? throw new Refusal("Not a valid Greek mobile (69…).");
            if (_contacts.Find(x => x.Number == n && x.Id != id) is { } other) throw new Refusal($"This number already belongs to «{other.Name}».", 409);
            Audit(who, "contact.edit", $"{c.Number} {c.Name} → {n} {name}");
            c.Number = n;
            c.Name = name ?? "";
        }
    }

    public void DeleteContact(Caller who, long id)
    {
        lock (this)
        {
            var c = Contact(id);
            if (c.Source != "manual") throw new Refusal("ERP contacts are changed in the ERP.");
            _contacts.Remove(c);
            foreach (var g in _groups) g.Members.Remove(id);
            Audit(who, "contact.delete", $"{c.Number} {c.Name}");
        }
    }

    // ---- groups ----

    private Group Group(long id) => _groups.Find(g => g.Id == id) ?? throw new Refusal("Group not found.", 404);

    public List<object> Groups()
    {
        lock (this) return [.. _groups.OrderBy(g => g.Name, StringComparer.Create(CultureInfo.GetCultureInfo("el-GR"), true))
            .Select(g => (object)new { id = g.Id, name = g.Name, count = g.Members.Count })];
    }

    public void CreateGroup(Caller who, string? name)
    {
        lock (this)
        {
            _groups.Add(new Group { Id = NextId(), Name = name ?? "" });
            Audit(who, "group.create", name ?? "");
        }
    }

    public void RenameGroup(Caller who, long id, string? name)
    {
        lock (this)
        {
            var g = Group(id);
            Audit(who, "group.rename", $"{g.Name} → {name}");
            g.Name = name ?? "";
        }
    }

    public void DeleteGroup(Caller who, long id)
    {
        lock (this)
        {
            var g = Group(id);
            _groups.Remove(g);
            Audit(who, "group.delete", g.Name);
        }
    }

    public List<Contact> Members(long id)
    {
        lock (this)
        {
            var members = Group(id).Members;
            return _contacts.Where(c => members.Contains(c.Id)).OrderBy(c => c.Name).ToList();
        }
    }

    /// <summary>Adds the contacts named by id and those the filter finds; answers how many memberships are new.</summary>
    public int AddToGroup(Caller who, long id, long[]? contactIds, ContactFilter? filter)
    {
        var found = Find(filter);
        lock (this)
        {
            var g = Group(id);
            var ids = (contactIds ?? []).Where(i => _contacts.Any(c => c.Id == i)).Concat(found.Select(c => c.Id));
            var added = ids.Count(g.Members.Add);
            Audit(who, "group.add", $"{g.Name}: {added} " + (contactIds is not null ? $"(selected {contactIds.Length})" : $"(filter: {filter?.Search})"));
            return added;
        }
    }

    public void RemoveFromGroup(Caller who, long id, long contactId)
    {
        lock (this)
        {
            var g = Group(id);
            g.Members.Remove(contactId);
            Audit(who, "group.remove", $"{g.Name}: {contactId}");
        }
    }

    // ---- sending ----

    private Campaign Queue(Caller who, string name, string? text, IEnumerable<(string Number, string Name)> recipients)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new Refusal("Message is empty.");
        var list = recipients.DistinctBy(r => r.Number).ToList();
        if (list.Count == 0) throw new Refusal("No recipients.");
        var campaign = new Campaign { Id = NextId(), Name = name, Created = Now(), Text = text, CreatedBy = who.User, CreatedIp = who.Ip };
        foreach (var (number, contactName) in list)
        {
            var m = new Message { Id = NextId(), Ver = ++_maxVer, Time = Now(), Number = number, Name = contactName, Text = text, CampaignId = campaign.Id };
            campaign.Messages.Add(m);
            _messages.Add(m);
        }
        _campaigns.Add(campaign);
        return campaign;
    }

    public void SendSingle(Caller who, string? number, string? name, string? text)
    {
        lock (this)
        {
            var n = Mobile(number) ?? throw new Refusal("Not a valid Greek mobile (69…).");
            Queue(who, "Single message", text, [(n, name ?? "")]);
            Audit(who, "sms.send", $"to {n}: {text}");
        }
    }

    /// <summary>One message per distinct active recipient of the groups and the filter.</summary>
    public int SendCampaign(Caller who, string? name, string? text, long[]? groupIds, ContactFilter? filter)
    {
        var found = Find(filter);
        lock (this)
        {
            var groups = (groupIds ?? []).Select(Group).ToList();
            var recipients = _contacts.Where(c => groups.Any(g => g.Members.Contains(c.Id))).Concat(found).Where(c => c.Active);
            var campaign = Queue(who, string.IsNullOrWhiteSpace(name) ? "Campaign" : name, text, recipients.Select(c => (c.Number, c.Name)));
            Audit(who, "campaign.start", $"«{campaign.Name}» to {campaign.Messages.Count} recipients"
                + (groups.Count > 0 ? ", groups " + string.Join(", ", groups.Select(g => g.Name)) : "")
                + (filter is not null ? ", filter " + filter.Search : ""));
            return campaign.Messages.Count;
        }
    }

    private static object Summary(Campaign c) => new
    {
        id = c.Id, name = c.Name, created = c.Created,
        status = c.Cancelled ? "cancelled" : c.Messages.Any(m => m.Status == "queued") ? "running" : "done",
        total = c.Messages.Count, sent = c.Messages.Count(m => m.Status == "sent"), failed = c.Messages.Count(m => m.Status == "failed"),
        pending = c.Messages.Count(m => m.Status == "queued"), createdBy = c.CreatedBy, createdIp = c.CreatedIp, text = c.Text
    };

    private Campaign Campaign(long id) => _campaigns.Find(c => c.Id == id) ?? throw new Refusal("Campaign not found.", 404);

    public List<object> Campaigns()
    {
        lock (this) return [.. _campaigns.AsEnumerable().Reverse().Select(Summary)];
    }

    public object CampaignDetail(long id)
    {
        lock (this)
        {
            var c = Campaign(id);
            return new
            {
                campaign = Summary(c),
                recipients = c.Messages.Select(m => new { number = m.Number, name = m.Name, status = m.Status, sentAt = m.SentAt, attempts = m.Attempts, error = m.Error })
            };
        }
    }

    public void CancelCampaign(Caller who, long id)
    {
        lock (this)
        {
            var c = Campaign(id);
            var pending = c.Messages.Where(m => m.Status == "queued").ToList();
            foreach (var m in pending)
            {
                m.Status = "cancelled";
                m.Ver = ++_maxVer;
            }
            c.Cancelled = true;
            Audit(who, "campaign.cancel", $"«{c.Name}»: {pending.Count} not sent, {c.Messages.Count(m => m.Status == "sent")} already sent");
        }
    }

    // ---- the modem ----

    /// <summary>Sends the oldest queued message, as the modem does one at a time.</summary>
    public void SendNext()
    {
        lock (this)
        {
            if (_messages.Find(m => m.Direction == "out" && m.Status == "queued") is not { } m) return;
            m.Attempts++;
            m.Status = "sent";
            m.SentAt = m.Time = Now();
            m.Ver = ++_maxVer;
            _lastEvent = DateTime.Now;
        }
    }

    public void Receive(string number, string text)
    {
        lock (this)
        {
            var n = Mobile(number) ?? number;
            _messages.Add(new Message
            {
                Id = NextId(), Ver = ++_maxVer, Time = Now(), Direction = "in", Number = n, Text = text, Status = "received",
                Name = _contacts.Find(c => c.Number == n)?.Name ?? ""
            });
            _lastEvent = DateTime.Now;
        }
    }

    public List<Message> Messages(long afterVer)
    {
        lock (this) return _messages.Where(m => m.Ver > afterVer).OrderBy(m => m.Ver).ToList();
    }

    public object Status(string modem)
    {
        lock (this)
            return new
            {
                state = "connected", text = $"Connected to modem {modem} · watching for SMS", lastEvent = _lastEvent,
                queuePending = _messages.Count(m => m.Status == "queued"), contacts = _contacts.Count(c => c.Active), maxVer = _maxVer
            };
    }
}
