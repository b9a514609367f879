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
