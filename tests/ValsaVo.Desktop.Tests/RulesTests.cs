/*
 * Unit tests of the form's pure rules: SMS length and part counts, Greek mobile normalising,
 * accent-free matching, MultiPick ordering and pruning, and the L translation helpers. Private
 * static MainForm methods are reached by reflection through Static. Tests that flip the global
 * L.Greek switch restore it in finally.
 */
using System.Reflection;

namespace ValsaVo.Desktop.Tests;

public class RulesTests
{
    /// <summary>
    /// Finds a non-public static method by name; exceptions it throws arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static object? Static(string method, params object?[] args) =>
        typeof(MainForm).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    [Fact]
    public void SmsText_counts_GSM_in_160_and_153_and_extension_characters_twice()
    {
        // GSM fits 160 units in one part, then 153 per part, so 161 needs 2 parts and 307 (over 2
        // × 153 = 306) needs 3.
        Assert.Equal((160, 1), SmsText.Measure(new string('a', 160)));
        Assert.Equal((161, 2), SmsText.Measure(new string('a', 161)));
        Assert.Equal((307, 3), SmsText.Measure(new string('a', 307)));
        // Capital Greek letters that GSM holds keep a text in GSM; € takes an escape and counts two.
        Assert.Equal((6, 1), SmsText.Measure("ΔΦΓ €"));
        Assert.Equal((162, 2), SmsText.Measure(new string('€', 81)));
    }

    [Fact]
    public void SmsText_counts_Unicode_in_70_and_67()
    {
        // Unicode fits 70 in one part, then 67 per part, so 135 (over 2 × 67 = 134) needs 3.
        Assert.Equal((70, 1), SmsText.Measure(new string('α', 70)));
        Assert.Equal((71, 2), SmsText.Measure(new string('α', 71)));
        Assert.Equal((135, 3), SmsText.Measure(new string('α', 135)));
        var greek = L.Greek;
        try
        {
            // Describe's wording follows L.Greek, so it is turned off for these English strings.
            L.Greek = false;
            Assert.Equal("4 chars · 1 SMS · Unicode (Greek): 70 per SMS", SmsText.Describe("Γειά"));
            Assert.Equal("2 chars · 1 SMS · GSM: 160 per SMS", SmsText.Describe("Hi"));
        }
        finally { L.Greek = greek; }
    }

    [Fact]
    public void Normalize_takes_Greek_mobiles_with_spaces_and_country_code_only()
    {
        // Spaces and a +30 or 0030 prefix are removed, leaving the ten digits starting 69.
        foreach (var ok in new[] { "6912345678", " 691 234 5678 ", "+30 6912345678", "0030 691 234 56 78" })
            Assert.Equal("6912345678", Static("Normalize", ok));
        // Refused: empty, a non-69 number, nine or eleven digits, another country code, and
        // hyphens.
        foreach (var bad in new[] { "", "2101234567", "691234567", "69123456789", "+44 6912345678", "69-1234-5678" })
            Assert.Null(Static("Normalize", bad));
    }

    [Fact]
    public void Matches_ignores_accents_and_case()
    {
        // Accents and case are folded, and a part of the text is enough: σμυρν matches inside
        // Σμύρνη, while αθ is not found in Πειραιάς.
        Assert.True((bool)Static("Matches", "Αθήνα", "ΑΘΗΝΑ")!);
        Assert.True((bool)Static("Matches", "Νέα Σμύρνη", "σμυρν")!);
        Assert.False((bool)Static("Matches", "Πειραιάς", "αθ")!);
    }

    [Fact]
    public void MultiPick_sorts_the_Greek_way_keeps_list_order_and_drops_vanished_picks()
    {
        var pick = new MultiPick(100);
        var changed = 0;
        pick.Changed += (_, _) => changed++;
        // SetItems drops empty and duplicate entries and sorts the Greek way, where άλφα sorts
        // with Α, ignoring its accent.
        pick.SetItems(["Ωρωπός", "άλφα", "Βόλος", "Αθήνα", "", "Βόλος"]);
        var items = (List<string>)typeof(MultiPick).GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(pick)!;
        Assert.Equal(["Αθήνα", "άλφα", "Βόλος", "Ωρωπός"], items);
        // No picks gives a null Value, not an empty string.
        Assert.Null(pick.Value);

        var sel = (HashSet<string>)typeof(MultiPick).GetField("_sel", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(pick)!;
        sel.UnionWith(["Ωρωπός", "gone", "Αθήνα"]);
        // Value lists picks in list order, with picks missing from the list after them.
        Assert.Equal("Αθήνα\nΩρωπός\ngone", pick.Value);
        // New items remove picks no longer listed and raise Changed once; the next call removes
        // nothing and raises nothing.
        pick.SetItems(["Αθήνα", "Βόλος"]);
        Assert.Equal("Αθήνα", pick.Value);
        Assert.Equal(1, changed);
        pick.SetItems(["Αθήνα"]);
        Assert.Equal(1, changed);
    }

    [Fact]
    public void L_translates_with_Greek_on_and_passes_through_with_it_off()
    {
        var greek = L.Greek;
        try
        {
            L.Greek = true;
            // Each comma-separated value is trimmed and translated; an unknown one such as Other
            // stays as it is.
            Assert.Equal("Πελάτης, Προμηθευτής, Other", L.Category("Customer , Supplier,Other"));
            // Server messages are matched by pattern, so the port, the address and the quoted name
            // carry over into the Greek text.
            Assert.Equal("Συνδεδεμένο με το modem COM3 · αναμονή για SMS", L.Server("Connected to modem COM3 · watching for SMS"));
            Assert.Equal("Συνδεδεμένο με την πύλη 10.0.0.5 · αναμονή για SMS", L.Server("Connected to 10.0.0.5 · watching for SMS"));
            Assert.Equal("Ο αριθμός υπάρχει ήδη στις επαφές ως «Νίκος». Αλλάξτε εκείνη την επαφή.",
                L.Server("This number is already in the contacts as «Νίκος». Edit that contact instead."));
            Assert.Equal("Δεν υπάρχουν παραλήπτες.", L.Server("No recipients."));
            Assert.Equal("έξοδος από την εφαρμογή · συνδεδεμένη για 2h", L.AuditDetails("app closed (Exit); connected 2h"));
            Assert.Equal("προς 6912345678", L.AuditDetails("to 6912345678"));
            Assert.Equal("Αποστολή SMS", L.Action("sms.send"));
            // Unknown actions and states pass through unchanged.
            Assert.Equal("custom.thing", L.Action("custom.thing"));
            Assert.Equal("ακυρώθηκε", L.State("cancelled"));
            Assert.Equal("queued", L.State("queued"));
            Assert.Equal("Μεμονωμένο μήνυμα", L.CampaignName("Single message"));
            Assert.Equal("Θύρα SIM 3 άγνωστα: x", L.Extra("Span 3 unknown: x"));
            Assert.Equal("1 νέο μήνυμα", L.NewMessages(1));
            // CategoryValue maps a shown Greek value back to its English key.
            Assert.Equal("Customer", L.CategoryValue("Πελάτης"));

            // With Greek off, each helper returns its input or English text, and NewMessages still
            // picks singular or plural by count.
            L.Greek = false;
            Assert.Equal("Customer , Supplier", L.Category("Customer , Supplier"));
            Assert.Equal("No recipients.", L.Server("No recipients."));
            Assert.Equal("app closed (Exit)", L.AuditDetails("app closed (Exit)"));
            Assert.Equal("0 new messages", L.NewMessages(0));
            Assert.Equal("Customer", L.CategoryValue("Customer"));
        }
        finally { L.Greek = greek; }
    }
}
