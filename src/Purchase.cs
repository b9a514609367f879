/*
 * Immutable purchase summary; dates are kept as strings, Amount as decimal, and Range is optional.
 */
namespace ValsaVo.Desktop;

public sealed record Purchase(string Family, string? Subfamily, string? Category, string? Brand, string Store,
    string? FirstDate, string? LastDate, int Documents, decimal Amount, string? Range = null);
