/*
 * Immutable pair of a string value and its integer count.
 */
namespace ValsaVo.Desktop;

public sealed record Facet(string Value, int Count);
