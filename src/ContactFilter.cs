/*
 * Immutable contact criteria, all defaulting to null; purchase conditions nest as PurchaseFilter
 * records for Bought and NotBought.
 */
namespace ValsaVo.Desktop;

public sealed record ContactFilter(string? Search = null, Dictionary<string, string>? Fields = null,
    bool? ErpActive = null, bool? Active = null, string? Source = null, bool? Gdpr = null,
    string? LastPurchaseFrom = null, string? LastPurchaseTo = null, decimal? MinTotal = null,
    PurchaseFilter? Bought = null, PurchaseFilter? NotBought = null);
