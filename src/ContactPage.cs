/*
 * Pairs a contact list with a Total that is stored separately from its length.
 */
namespace ValsaVo.Desktop;

public sealed record ContactPage(int Total, List<Contact> Items);
