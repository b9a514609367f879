/*
 * Purchase criteria where all eight fields are optional strings defaulting to null.
 */
namespace ValsaVo.Desktop;

public sealed record PurchaseFilter(string? Family = null, string? Subfamily = null, string? Category = null,
    string? Brand = null, string? Store = null, string? From = null, string? To = null, string? Range = null);
