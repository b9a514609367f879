namespace ValsaVo.Desktop;

/// <summary>
/// Immutable snapshot of sync state; a null LastEvent means no event has been recorded, and records
/// compare by value across all fields.
/// </summary>
public sealed record Status(string State, string Text, DateTime? LastEvent, int QueuePending, int Contacts, long MaxVer);

/// <summary>
/// Dates stay as strings, so ordering or parsing them is left to the caller.
/// </summary>
public sealed record Contact(
    long Id, string Number, string Name, string Afm, string Source,
    string Origin, bool Active, string FirstSeen,
    string Code, string Email, string CustomerType,
    string PersonGroup, string PersonCategory, string Profession,
    string Sex, string PersonKind, string Address, string City,
    string Area, string Zip, string Prefecture, string Region,
    bool ErpActive, string GdprDate, string FirstPurchase, string LastPurchase,
    int Purchases, decimal TotalAmount);

/// <summary>A group of contacts; Count is its members, removed ones included.</summary>
public sealed record Group(long Id, string Name, int Count);

/// <summary>One campaign with its recipient counts; Status is running, done or cancelled.</summary>
public sealed record Campaign(long Id, string Name, string Created, string Status, int Total, int Sent, int Failed,
    int Pending, string CreatedBy, string CreatedIp, string Text);

/// <summary>One recipient of a campaign and how its message fared.</summary>
public sealed record Recipient(string Number, string Name, string Status, string? SentAt, int Attempts, string? Error);

public sealed record CampaignDetail(Campaign Campaign, List<Recipient> Recipients);

/// <summary>
/// One SMS, received ("in") or sent ("out"). Ver grows with every change, so the client asks only
/// for what changed after the last version it saw.
/// </summary>
public sealed record Message(long Id, long Ver, string Time, string Direction, string Number, string Name, string Text,
    string Status, long? CampaignId);
