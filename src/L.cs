/*
 * Translates the desktop client's English UI text, server-written status lines, audit details and
 * stored values into Greek for display, all driven by the single Greek switch. Fixed UI strings go
 * through T and F, which look up an exact-key dictionary. Server text that carries variable parts
 * goes through regex tables or ordered regex matches: AuditDetails, Server and Extra. Values
 * stored in English, such as categories, states and log actions, are mapped on the way out, and
 * CategoryValue maps a shown category back. Any text with no match is returned in English, so a
 * missing entry never blocks display.
 */
using System.Text.RegularExpressions;

namespace ValsaVo.Desktop;

/// <summary>
/// Greek UI text. Where Greek is on, the UI's English text and the strings
/// composed in code look up their Greek counterpart; a phrase missing from
/// the table stays in English. Turn Greek off and every lookup returns its
/// key unchanged.
/// </summary>
public static class L
{
    /// <summary>
    /// Every method except CategoryValue reads this switch at call time, so changing it affects
    /// only text built afterwards. Strings already placed in controls keep the language they were
    /// built in.
    /// </summary>
    public static bool Greek { get; set; } = true;

    /// <summary>
    /// Pairs each stored English category with its Greek label. Category reads the table forward
    /// and CategoryValue reads it backward, so a new category needs only one row here.
    /// </summary>
    private static readonly (string En, string El)[] Categories =
    [
        ("Customer", "Πελάτης"),
        ("Supplier", "Προμηθευτής"),
        ("Contact", "Επαφή"),
        ("Salesman", "Πωλητής"),
    ];

    /// <summary>The values as shown; stored and sent to the ERP in English.</summary>
    public static string Category(string value) =>
        !Greek
            ? value
            : string.Join(", ", value.Split(',').Select(p => p.Trim())
                .Select(p => Categories.FirstOrDefault(c => c.En == p).El ?? p));

    /// <summary>
    /// Maps one shown Greek label back to the English value to store. It does not split comma lists
    /// and ignores the Greek switch. An English value matches no El entry, so the default tuple's
    /// null En sends it back unchanged. Example: "Πελάτης" → "Customer", and "Customer" →
    /// "Customer".
    /// </summary>
    public static string CategoryValue(string shown) =>
        Categories.FirstOrDefault(c => c.El == shown).En ?? shown;

    /// <summary>
    /// Each pattern runs against the output of the previous one, so order matters. "app closed
    /// \(Exit\)" must come before "^app closed", because once the specific phrase is Greek the
    /// general one no longer matches. The generic "Connected to (\S+) · watching for SMS" cannot
    /// match the modem sentence, because \S+ stops at "modem" and the next text is not " ·
    /// watching". Patterns without ^ translate a phrase anywhere in the sentence, and $1…$6 copy
    /// captured numbers or names into the Greek. Example: "12 not sent, 3 already sent" → "12 δεν
    /// στάλθηκαν, 3 είχαν ήδη σταλεί".
    /// </summary>
    private static readonly (string Pattern, string Greek)[] AuditPhrases =
    [
        ("^first request$", "πρώτη επικοινωνία με τον διακομιστή"),
        ("^app started$", "η εφαρμογή ξεκίνησε"),
        ("app closed \\(Exit\\)", "έξοδος από την εφαρμογή"),
        ("language change \\(restarting\\)", "αλλαγή γλώσσας (επανεκκίνηση)"),
        ("Windows shutdown / sign-out", "τερματισμός ή αποσύνδεση των Windows"),
        ("^app closed", "η εφαρμογή έκλεισε"),
        ("no contact since (\\S+) \\(app closed unexpectedly, PC off or network lost\\)",
            "καμία επικοινωνία από τις $1 (η εφαρμογή έκλεισε απρόσμενα, ο υπολογιστής έκλεισε ή χάθηκε το δίκτυο)"),
        ("; connected ", " · συνδεδεμένη για "),
        ("service started", "η υπηρεσία ξεκίνησε"),
        ("service stopping", "η υπηρεσία σταματά"),
        ("Connected to (\\S+) · watching for SMS", "συνδέθηκε με την πύλη $1"),
        ("^Disconnected: ", "αποσύνδεση: "),
        ("wrong or missing API key", "λάθος ή χωρίς κλειδί API"),
        (" to (\\d+) recipients", " σε $1 παραλήπτες"),
        (", groups ", ", ομάδες "),
        (", filter ", ", φίλτρο "),
        ("^to ", "προς "),
        ("\\(selected (\\d+)\\)", "(επιλεγμένες $1)"),
        ("\\(filter: ", "(φίλτρο: "),
        ("(\\d+) customers, (\\d+) mobiles, (\\d+) new, (\\d+) updated, (\\d+) deactivated, (\\d+) purchase rows",
            "$1 πελάτες, $2 κινητά, $3 νέα, $4 ενημερώθηκαν, $5 απενεργοποιήθηκαν, $6 γραμμές αγορών"),
        ("^nightly: ", "νυχτερινή: "),
        ("Connected to modem (\\S+) · watching for SMS", "συνδέθηκε με το modem $1"),
        ("Modem (\\S+) not reachable: ", "το modem $1 δεν απαντά: "),
        ("(\\d+) not sent, (\\d+) already sent", "$1 δεν στάλθηκαν, $2 είχαν ήδη σταλεί"),
    ];

    /// <summary>
    /// Audit-log details are English sentences written on the server. They are
    /// translated here for display, phrase by phrase; a phrase not in the
    /// table stays in English.
    /// </summary>
    public static string AuditDetails(string d)
    {
        // With Greek off, the server's English text is shown exactly as written.
        if (!Greek)
            return d;
        // Regex.Replace replaces every occurrence of a pattern, not just the first. Unmatched
        // parts of the sentence pass through untouched, which is why mixed Greek and English
        // output is possible.
        foreach (var (pattern, greek) in AuditPhrases)
            d = Regex.Replace(d, pattern, greek);
        return d;
    }

    /// <summary>A log Action as shown.</summary>
    public static string Action(string a)
    {
        // Uses the "action:" prefix to keep log actions apart from UI strings with the same
        // wording. T returns its key when there is no entry or Greek is off, and the leftover
        // prefix reveals that, so the raw action is returned. Example: "sms.send" → "Αποστολή
        // SMS", while an unlisted "foo.bar" → "foo.bar".
        var t = T("action:" + a);
        return t.StartsWith("action:") ? a : t;
    }

    /// <summary>Campaigns.Name defaults to "Single message" on the server.</summary>
    public static string CampaignName(string name) =>
        (name == "Single message") ? T("Single message") : name;

    /// <summary>
    /// Keys are the exact English literals used by callers, including "…", spacing, trailing colons
    /// and {n} placeholders. Lookups use the default case-sensitive comparer, so "Search" and
    /// "search" are separate entries. The index-initializer form uses the indexer, so a key listed
    /// twice keeps its last value instead of throwing. The "state:" and "action:" prefixes are
    /// namespaces read only through State and Action.
    /// </summary>
    private static readonly Dictionary<string, string> El = new()
    {
        // Tabs
        ["Inbox"] = "Εισερχόμενα",
        ["Outbox"] = "Εξερχόμενα",
        ["Send SMS"] = "Αποστολή SMS",
        ["Contacts"] = "Επαφές",
        ["Groups"] = "Ομάδες",
        ["Campaigns"] = "Καμπάνιες",
        ["Inbox ({0} new)"] = "Εισερχόμενα ({0} νέα)",
        // Columns
        ["Time"] = "Ώρα",
        ["From"] = "Από",
        ["To"] = "Προς",
        ["Name"] = "Όνομα",
        ["Message"] = "Μήνυμα",
        ["Status"] = "Κατάσταση",
        ["Campaign"] = "Καμπάνια",
        ["Mobile"] = "Κινητό",
        ["Job"] = "Επάγγελμα",
        ["City"] = "Πόλη",
        ["Area"] = "Περιοχή",
        ["Category"] = "Κατηγορία",
        ["Salesman"] = "Πωλητής",
        ["Contact person"] = "Υπεύθυνος",
        ["Code"] = "Κωδικός",
        ["Created"] = "Δημιουργία",
        ["Total"] = "Σύνολο",
        ["Sent"] = "Στάλθηκαν",
        ["Failed"] = "Απέτυχαν",
        ["Pending"] = "Σε αναμονή",
        // A message's Status and a campaign's StatusText
        ["state:sent"] = "στάλθηκε",
        ["state:failed"] = "απέτυχε",
        ["state:received"] = "ελήφθη",
        ["state:running"] = "σε εξέλιξη",
        ["state:done"] = "ολοκληρώθηκε",
        ["state:cancelled"] = "ακυρώθηκε",
        ["Single message"] = "Μεμονωμένο μήνυμα",
        // Shell and tray
        ["Settings…"] = "Ρυθμίσεις…",
        ["{0} contacts"] = "{0} επαφές",
        ["{0} waiting to send"] = "{0} σε αναμονή αποστολής",
        ["send queue empty"] = "ουρά αποστολής κενή",
        ["Cannot reach the SMS server at {0}: {1}"] =
            "Δεν υπάρχει σύνδεση με τον διακομιστή SMS {0}: {1}",
        ["Starting…"] = "Εκκίνηση…",
        ["{0} new message"] = "{0} νέο μήνυμα",
        ["{0} new messages"] = "{0} νέα μηνύματα",
        ["Open ValsaVo"] = "Άνοιγμα ValsaVo",
        ["Exit"] = "Έξοδος",
        ["ValsaVo is still running"] = "Το ValsaVo συνεχίζει να τρέχει",
        ["New SMS still show on the tray icon. Right-click the icon → Exit to quit."] =
            "Θα βλέπετε τα νέα SMS στο εικονίδιο. Δεξί κλικ στο εικονίδιο → Έξοδος για τερματισμό.",
        ["ValsaVo · click to open"] = "ValsaVo · κλικ για άνοιγμα",
        // Inbox / Outbox
        ["Search:"] = "Αναζήτηση:",
        ["search"] = "αναζήτηση",
        ["Reply"] = "Απάντηση",
        // Send SMS
        ["New message"] = "Νέο μήνυμα",
        ["One number:"] = "Ένας αριθμός:",
        ["Groups:"] = "Ομάδες:",
        ["Campaign name:"] = "Όνομα καμπάνιας:",
        ["Message:"] = "Μήνυμα:",
        ["Send"] = "Αποστολή",
        ["optional, for bulk sends"] = "προαιρετικό, για μαζικές αποστολές",
        ["   ·   no group selected"] = "   ·   δεν επιλέχθηκε ομάδα",
        ["   ·   up to {0} recipients"] = "   ·   έως {0} παραλήπτες",
        ["{0} chars · {1} SMS · Unicode (Greek): 70 per SMS"] =
            "{0} χαρακτήρες · {1} SMS · Unicode (ελληνικά): 70 ανά SMS",
        ["{0} chars · {1} SMS · GSM: 160 per SMS"] =
            "{0} χαρακτήρες · {1} SMS · GSM: 160 ανά SMS",
        ["Type a message first."] = "Γράψτε πρώτα το μήνυμα.",
        ["Enter a Greek mobile number (69…)."] = "Δώστε ελληνικό κινητό (69…).",
        ["Send this SMS to {0}?\n\n{1}"] = "Αποστολή αυτού του SMS στο {0};\n\n{1}",
        ["Queued. It appears in the Outbox once the gateway confirms it."] =
            "Μπήκε στην ουρά. Θα εμφανιστεί στα Εξερχόμενα μόλις το επιβεβαιώσει η πύλη.",
        ["Tick one or more groups."] = "Τσεκάρετε μία ή περισσότερες ομάδες.",
        ["Send to {0}: up to {1} recipients ({2} SMS each, about {3} min at the gateway's rate).\n\n{4}\n\nThis cannot be undone once sent. Continue?"] =
            "Αποστολή στις ομάδες {0}: έως {1} παραλήπτες ({2} SMS ο καθένας, περίπου {3} λεπτά με τον ρυθμό της πύλης).\n\n{4}\n\nΗ αποστολή δεν αναιρείται. Συνέχεια;",
        ["Campaign \"{0}\" queued for {1} recipient(s). Follow it in the Campaigns tab."] =
            "Η καμπάνια «{0}» μπήκε στην ουρά για {1} παραλήπτες. Δείτε την πρόοδο στην καρτέλα Καμπάνιες.",
        // Contacts
        ["name, number, ΑΦΜ, email…"] = "όνομα, αριθμός, ΑΦΜ, email…",
        ["Category:"] = "Κατηγορία:",
        ["Job:"] = "Επάγγελμα:",
        ["Area:"] = "Περιοχή:",
        ["City:"] = "Πόλη:",
        ["Salesman:"] = "Πωλητής:",
        ["Client group:"] = "Ομάδα πελάτη:",
        ["Category 1:"] = "Κατηγορία 1:",
        ["Category 1"] = "Κατηγορία 1",
        ["Active in ERP only"] = "Μόνο ενεργοί στο ERP",
        ["Show removed from ERP"] = "Και όσοι αφαιρέθηκαν",
        ["Clear filters"] = "Καθαρισμός",
        ["{0} contact(s)"] = "{0} επαφές",
        ["Refresh from ERP"] = "Ανανέωση από ERP",
        ["Add…"] = "Προσθήκη…",
        ["Delete"] = "Διαγραφή",
        ["Add selected to group ▾"] = "Επιλεγμένοι σε ομάδα ▾",
        ["Add all matching to group ▾"] = "Όλοι όσοι φαίνονται σε ομάδα ▾",
        ["active in ERP"] = "ενεργοί στο ERP",
        ["no filter"] = "χωρίς φίλτρο",
        ["Select one or more contacts first."] = "Επιλέξτε πρώτα μία ή περισσότερες επαφές.",
        ["Added {0} contact(s) to \"{1}\"."] = "Προστέθηκαν {0} επαφές στην ομάδα «{1}».",
        ["Add all {0} contacts shown ({1}) to \"{2}\"?"] =
            "Να προστεθούν και οι {0} επαφές που ταιριάζουν στο φίλτρο ({1}) στην ομάδα «{2}»;",
        ["Read all contacts from the ERP now? New mobiles are added and details are updated."] =
            "Ανάγνωση όλων των επαφών από το ERP τώρα; Τα νέα κινητά προστίθενται και τα στοιχεία ενημερώνονται.",
        ["Import failed: {0}"] = "Η εισαγωγή απέτυχε: {0}",
        ["Read {0} rows and found {1} distinct mobiles (69…).\n{2} new, {3} updated"] =
            "Διαβάστηκαν {0} εγγραφές και βρέθηκαν {1} διαφορετικά κινητά (69…).\n{2} νέα, {3} ενημερώθηκαν",
        [", {0} no longer in the ERP (kept, but not messaged)."] =
            ", {0} δεν υπάρχουν πια στο ERP (κρατήθηκαν, αλλά δεν λαμβάνουν μηνύματα).",
        ["This number is already in the contacts; only the name was updated (if given)."] =
            "Ο αριθμός υπάρχει ήδη στις επαφές. Ενημερώθηκε μόνο το όνομα (αν δόθηκε).",
        // contact.duplicate details from the server
        ["action:contact.reactivate"] = "Επανενεργοποίηση επαφής",
        ["action:contact.edit"] = "Αλλαγή επαφής",
        ["This number is already in the contacts as «{0}». To change it, use Edit on that contact."] =
            "Ο αριθμός υπάρχει ήδη στις επαφές ως «{0}». Για αλλαγές χρησιμοποιήστε την «Επεξεργασία…» σε εκείνη την επαφή.",
        ["This number is already in the contacts as «{0}» (from the ERP). Changes to ERP contacts are made in the ERP."] =
            "Ο αριθμός υπάρχει ήδη στις επαφές ως «{0}» (από το ERP). Οι αλλαγές στις επαφές του ERP γίνονται στο ERP.",
        ["This contact comes from the ERP. Changes to ERP contacts are made in the ERP."] =
            "Η επαφή προέρχεται από το ERP. Οι αλλαγές στις επαφές του ERP γίνονται στο ERP.",
        ["ERP contacts cannot be deleted here; they are managed in the ERP."] =
            "Οι επαφές του ERP δεν διαγράφονται από εδώ. Η διαχείρισή τους γίνεται στο ERP.",
        ["Source"] = "Πηγή",
        ["Source:"] = "Πηγή:",
        ["All"] = "Όλες",
        ["ERP"] = "ERP",
        ["Manual"] = "Χειροκίνητη",
        ["Edit…"] = "Επεξεργασία…",
        ["Edit contact"] = "Επεξεργασία επαφής",
        ["Select one contact."] = "Επιλέξτε μία επαφή.",
        ["Delete {0} manual contact(s)?"] = "Διαγραφή {0} χειροκίνητων επαφών;",
        ["{0} ERP contact(s) in the selection are not deleted."] =
            "{0} επαφές του ERP στην επιλογή δεν θα διαγραφούν.",
        ["ERP contacts are changed in the ERP."] = "Οι αλλαγές στις επαφές του ERP γίνονται στο ERP.",
        ["Contact not found."] = "Η επαφή δεν βρέθηκε.",
        ["Add contact"] = "Προσθήκη επαφής",
        ["Mobile number (69…):"] = "Κινητό (69…):",
        ["Name:"] = "Όνομα:",
        ["Delete {0} contact(s)? Contacts from the ERP come back at the next refresh."] =
            "Διαγραφή {0} επαφών; Όσες προέρχονται από το ERP θα επανέλθουν στην επόμενη ανανέωση.",
        // Groups
        ["New group…"] = "Νέα ομάδα…",
        ["New group"] = "Νέα ομάδα",
        ["Group name:"] = "Όνομα ομάδας:",
        ["Rename…"] = "Μετονομασία…",
        ["Rename group"] = "Μετονομασία ομάδας",
        ["Delete group"] = "Διαγραφή ομάδας",
        ["Delete group \"{0}\"? Its contacts stay in Contacts."] =
            "Διαγραφή της ομάδας «{0}»; Οι επαφές της παραμένουν στις Επαφές.",
        ["Remove selected members"] = "Αφαίρεση επιλεγμένων μελών",
        ["Send SMS to this group"] = "Αποστολή SMS στην ομάδα",
        ["{0} member(s) in \"{1}\""] = "{0} μέλη στην ομάδα «{1}»",
        [" · {0} removed from ERP (grey, skipped when sending)"] =
            " · {0} αφαιρέθηκαν από το ERP (γκρι, παραλείπονται στις αποστολές)",
        // Campaigns
        ["Refresh"] = "Ανανέωση",
        ["Cancel campaign"] = "Ακύρωση καμπάνιας",
        ["Show single messages"] = "Εμφάνιση μεμονωμένων μηνυμάτων",
        ["Cancel \"{0}\"? {1} unsent message(s) will not be sent."] =
            "Ακύρωση της καμπάνιας «{0}»; {1} μηνύματα που δεν έχουν σταλεί δεν θα σταλούν.",
        // Settings dialog
        ["Settings"] = "Ρυθμίσεις",
        ["Server URL:"] = "Διακομιστής:",
        ["API key:"] = "Κλειδί API:",
        ["Language:"] = "Γλώσσα:",
        ["Save"] = "Αποθήκευση",
        ["Cancel"] = "Άκυρο",
        // Log
        ["Log"] = "Καταγραφή",
        ["Export to Excel…"] = "Εξαγωγή σε Excel…",
        ["Excel workbook"] = "Βιβλίο εργασίας Excel",
        ["Exported {0} log entries to\n{1}"] = "Εξήχθησαν {0} εγγραφές της καταγραφής στο\n{1}",
        ["Could not save the file: {0}"] = "Δεν ήταν δυνατή η αποθήκευση του αρχείου: {0}",
        ["App"] = "Εφαρμογή",
        ["Info"] = "Πληροφορίες",
        ["Exported"] = "Εξαγωγή",
        ["Search"] = "Αναζήτηση",
        ["(none)"] = "(καμία)",
        ["Entries"] = "Εγγραφές",
        ["By"] = "Χρήστης",
        ["Started by"] = "Από χρήστη",
        ["User"] = "Χρήστης",
        ["Computer"] = "Υπολογιστής",
        ["Action"] = "Ενέργεια",
        ["Details"] = "Λεπτομέρειες",
        ["user, computer, IP, number, text…"] = "χρήστης, υπολογιστής, IP, αριθμός, κείμενο…",
        ["IP = the computer's network address as seen by the server. User and computer are reported by the app."] =
            "IP: όπως τη βλέπει ο διακομιστής · Χρήστης, υπολογιστής: όπως τα δηλώνει η εφαρμογή",
        ["action:sms.send"] = "Αποστολή SMS",
        ["action:campaign.start"] = "Έναρξη καμπάνιας",
        ["action:campaign.cancel"] = "Ακύρωση καμπάνιας",
        ["action:contact.add"] = "Νέα επαφή",
        ["action:contact.rename"] = "Αλλαγή ονόματος επαφής",
        ["action:contact.delete"] = "Διαγραφή επαφής",
        ["action:import"] = "Ανανέωση από ERP",
        ["action:group.create"] = "Νέα ομάδα",
        ["action:group.rename"] = "Μετονομασία ομάδας",
        ["action:group.delete"] = "Διαγραφή ομάδας",
        ["action:group.add"] = "Προσθήκη σε ομάδα",
        ["action:group.remove"] = "Αφαίρεση από ομάδα",
        ["action:rejected"] = "Απόρριψη (λάθος κλειδί)",
        ["action:client.connect"] = "Σύνδεση εφαρμογής",
        ["action:client.disconnect"] = "Αποσύνδεση εφαρμογής",
        ["action:gateway.connect"] = "Σύνδεση με την πύλη SMS",
        ["action:gateway.disconnect"] = "Αποσύνδεση από την πύλη SMS",
        ["action:server.start"] = "Εκκίνηση διακομιστή",
        ["action:server.stop"] = "Τερματισμός διακομιστή",
        // Campaigns tab
        ["Campaign"] = "Καμπάνια",
        ["number or name"] = "αριθμός ή όνομα",
        ["Sent at"] = "Στάλθηκε",
        ["Attempts"] = "Προσπάθειες",
        ["Error"] = "Σφάλμα",
        ["Close"] = "Κλείσιμο",
        ["Show:"] = "Εμφάνιση:",
        ["Created:"] = "Δημιουργία:",
        ["Status:"] = "Κατάσταση:",
        ["Started by:"] = "Από χρήστη:",
        ["IP:"] = "IP:",
        ["Recipients:"] = "Παραλήπτες:",
        ["Sent / failed / pending:"] = "Στάλθηκαν / απέτυχαν / σε αναμονή:",
        ["Campaign not found."] = "Η καμπάνια δεν βρέθηκε.",
        // Contacts purchase filters
        ["Customer type"] = "Τύπος πελάτη",
        ["Group"] = "Ομάδα",
        ["Profession"] = "Επάγγελμα",
        ["Prefecture"] = "Νομός",
        ["Last purchase"] = "Τελ. αγορά",
        ["Purchases"] = "Αγορές",
        ["Spent €"] = "Αγορές €",
        ["GDPR"] = "GDPR",
        ["Send SMS to all matching…"] = "SMS σε όλους όσους ταιριάζουν…",
        ["Purchases…"] = "Αγορές…",
        ["Signed"] = "Υπογεγραμμένο",
        ["Not signed"] = "Χωρίς έντυπο",
        ["Customer"] = "Πελάτης",
        ["Type:"] = "Τύπος:",
        ["Group:"] = "Ομάδα:",
        ["Profession:"] = "Επάγγελμα:",
        ["Sex:"] = "Φύλο:",
        ["Kind:"] = "Είδος:",
        ["Address"] = "Διεύθυνση",
        ["Region:"] = "Περιφέρεια:",
        ["Prefecture:"] = "Νομός:",
        ["Postcode:"] = "Τ.Κ.:",
        ["GDPR:"] = "GDPR:",
        ["Bought"] = "Αγόρασε",
        ["Family:"] = "Οικογένεια:",
        ["Sub-family:"] = "Ομάδα:",
        ["Brand:"] = "Brand Name:",
        ["Range:"] = "Γκάμα-Εκθέματα:",
        ["Store:"] = "Κατάστημα:",
        ["from:"] = "από:",
        ["to:"] = "έως:",
        ["Also"] = "Επίσης",
        ["Did NOT buy family:"] = "ΔΕΝ αγόρασε οικογένεια:",
        ["Last purchase from:"] = "Τελευταία αγορά από:",
        ["Spent at least €:"] = "Αγορές τουλάχιστον €:",
        ["GDPR signed"] = "με έντυπο GDPR",
        ["no GDPR form"] = "χωρίς έντυπο GDPR",
        ["bought"] = "αγόρασε",
        ["did not buy"] = "δεν αγόρασε",
        ["last purchase"] = "τελευταία αγορά",
        ["spent ≥ {0} €"] = "αγορές ≥ {0} €",
        ["{0} contact(s) · first {1} shown"] = "{0} επαφές · εμφανίζονται οι πρώτες {1}",
        ["Filtered contacts:"] = "Επαφές με φίλτρο:",
        ["use «Send SMS to all matching…» in Contacts"] =
            "επιλέξτε «SMS σε όλους όσους ταιριάζουν…» στις Επαφές",
        ["Choose the recipients in Contacts, then «Send SMS to all matching…»."] =
            "Επιλέξτε τους παραλήπτες στις Επαφές και πατήστε «SMS σε όλους όσους ταιριάζουν…».",
        ["Send to {0} contacts matching: {1}\n({2} SMS each, about {3} min at the modem's rate).\n\n{4}\n\nThis cannot be undone once sent. Continue?"] =
            "Αποστολή σε {0} επαφές με φίλτρο: {1}\n({2} SMS η καθεμία, περίπου {3} λεπτά με τον ρυθμό του modem).\n\n{4}\n\nΗ αποστολή δεν αναιρείται. Συνέχεια;",
        ["Filter"] = "Φίλτρο",
        ["No contacts match the filter."] = "Καμία επαφή δεν ταιριάζει στο φίλτρο.",
        ["{0} contacts · {1}"] = "{0} επαφές · {1}",
        ["Read {0} customers and found {1} distinct mobiles (69…).\n{2} new, {3} updated"] =
            "Διαβάστηκαν {0} πελάτες και βρέθηκαν {1} διαφορετικά κινητά (69…).\n{2} νέα, {3} ενημερώθηκαν",
        ["{0} purchase-history rows."] = "{0} γραμμές ιστορικού αγορών.",
        ["Read all customers and their purchases from the ERP now (takes a few minutes)? New mobiles are added and details are updated."] =
            "Ανάγνωση όλων των πελατών και των αγορών τους από το ERP τώρα (διαρκεί λίγα λεπτά); Τα νέα κινητά προστίθενται και τα στοιχεία ενημερώνονται.",
        ["Last"] = "Τελευταία",
        ["First"] = "Πρώτη",
        ["Family"] = "Οικογένεια",
        ["Sub-family"] = "Ομάδα",
        ["Brand"] = "Brand Name",
        ["Range"] = "Γκάμα-Εκθέματα",
        ["Store"] = "Κατάστημα",
        ["Shown: {0} of {1}   ·   Selected: {2}"] = "Εμφανίζονται: {0} από {1}   ·   Επιλεγμένες: {2}",
        ["Server (IP or URL):"] = "Διακομιστής (IP ή URL):",
        ["(All)"] = "(Όλα)",
        ["{0} selected"] = "{0} επιλογές",
        ["(Select all)"] = "(Επιλογή όλων)",
        ["Clear filter"] = "Καθαρισμός",
        // Page navigator
        ["Page"] = "Σελίδα",
        ["of {0}"] = "από {0}",
        ["Per page:"] = "Ανά σελίδα:",
        ["Shown: {0}–{1} of {2}   ·   Selected: {3}"] = "Εμφανίζονται: {0}–{1} από {2}   ·   Επιλεγμένες: {3}",
        // Contact detail
        ["Receipts"] = "Παραστατικά",
        ["Amount €"] = "Ποσό €",
        ["{0} purchases, {1} € in total, first {2}, last {3}"] =
            "{0} αγορές, σύνολο {1} €, πρώτη {2}, τελευταία {3}",
        ["GDPR form signed {0}"] = "έντυπο GDPR υπογράφηκε {0}",
        // The read queues, and the quick-SMS row at the foot of the window
        ["Send SMS…"] = "Αποστολή SMS…",
        ["Not a valid Greek mobile (69…)."] = "Δεν είναι έγκυρο ελληνικό κινητό (69…).",
        ["Message is empty."] = "Το μήνυμα είναι κενό.",
        ["No recipients."] = "Δεν υπάρχουν παραλήπτες.",
        ["An import is already running."] = "Εκτελείται ήδη εισαγωγή επαφών.",
        ["The server rejected the API key (Settings)."] = "Ο διακομιστής απέρριψε το κλειδί API (Ρυθμίσεις).",
    };

    /// <summary>
    /// The single lookup point for fixed text. The English key is itself the fallback, so an
    /// untranslated string still displays sensibly.
    /// </summary>
    public static string T(string en) => Greek && El.TryGetValue(en, out var g) ? g : en;

    /// <summary>
    /// The format string is translated before formatting, so the Greek entry must use only
    /// placeholder indexes that exist in args, though it may reorder them. Example: F("{0}
    /// contacts", 12) → "12 επαφές". With Greek off, the same call gives "12 contacts".
    /// </summary>
    public static string F(string en, params object[] args) => string.Format(T(en), args);

    /// <summary>
    /// Only n == 1 takes the singular key, so 0 gives "0 new messages" in English and "0 νέα
    /// μηνύματα" in Greek.
    /// </summary>
    public static string NewMessages(int n) => F(n == 1 ? "{0} new message" : "{0} new messages", n);

    /// <summary>Status and StatusText values are stored in a fixed language; show them in this one.</summary>
    public static string State(string s)
    {
        // Same prefix trick as Action. "done" → "ολοκληρώθηκε", and an unlisted state such as
        // "queued" comes back unchanged because its key still starts with "state:".
        var t = T("state:" + s);
        return t.StartsWith("state:") ? s : t;
    }

    /// <summary>Status and reply lines that the server writes in English.</summary>
    public static string Server(string text)
    {
        // Null and empty text return as they are, so callers can pass a missing status straight
        // through.
        if (!Greek || string.IsNullOrEmpty(text))
            return text;
        // An exact dictionary hit wins first, for example "The server rejected the API key
        // (Settings)." Only text that misses goes through the pattern checks below.
        if (El.TryGetValue(text, out var g))
            return g;
        // The modem check must precede the generic "Connected to (.+?)" pattern. That pattern's
        // lazy group, pinned by $, would also match "Connected to modem X · watching for SMS",
        // capturing "modem X" and naming it a gateway.
        var m = Regex.Match(text, @"^Connected to modem (.+?) · watching for SMS$");
        if (m.Success) return $"Συνδεδεμένο με το modem {m.Groups[1].Value} · αναμονή για SMS";
        m = Regex.Match(text, @"^Modem (\S+) not reachable: (.*)$");
        if (m.Success) return $"Το modem {m.Groups[1].Value} δεν απαντά: {m.Groups[2].Value}";
        m = Regex.Match(text, @"^Connected to (.+?) · watching for SMS$");
        if (m.Success) return $"Συνδεδεμένο με την πύλη {m.Groups[1].Value} · αναμονή για SMS";
        m = Regex.Match(text, @"^Connecting to (.+?)…$");
        if (m.Success) return $"Σύνδεση με την πύλη {m.Groups[1].Value}…";
        // Both duplicate-number endings share one pattern. The second group is tested with
        // StartsWith("Edit") to pick the Greek ending, and the captured contact name keeps its
        // original spelling.
        m = Regex.Match(text, @"^This number is already in the contacts as «(.*)»\. (Edit that contact instead|ERP contacts are changed in the ERP)\.$");
        if (m.Success) return $"Ο αριθμός υπάρχει ήδη στις επαφές ως «{m.Groups[1].Value}». " +
            (m.Groups[2].Value.StartsWith("Edit")
                ? "Αλλάξτε εκείνη την επαφή."
                : "Οι αλλαγές στις επαφές του ERP γίνονται στο ERP.");
        m = Regex.Match(text, @"^This number already belongs to «(.*)»\.$");
        if (m.Success) return $"Ο αριθμός ανήκει ήδη στην επαφή «{m.Groups[1].Value}».";
        // The greedy (.*) runs up to the last ". Retrying…", so a reason containing its own dots
        // is kept whole. Example: "Disconnected: timeout. Retrying…" → "Αποσύνδεση από την πύλη:
        // timeout. Νέα προσπάθεια…". Text matching none of the patterns is returned in English.
        m = Regex.Match(text, @"^Disconnected: (.*)\. Retrying…$");
        if (m.Success) return $"Αποσύνδεση από την πύλη: {m.Groups[1].Value}. Νέα προσπάθεια…";
        return text;
    }

    /// <summary>Campaigns.Extra piles phrases with ". "; translate each.</summary>
    public static string Extra(string extra)
    {
        // With Greek off, the stored Extra text is shown unchanged.
        if (!Greek)
            return extra;
        // Only the Span replacement is a regex, where \b stops it matching inside a longer word
        // and $1 keeps the port number. The rest are plain case-sensitive substring replacements,
        // applied to every occurrence wherever they sit among the ". "-joined phrases. Example:
        // "Span 2. Greek capitals restored" → "Θύρα SIM 2. τα ελληνικά κεφαλαία αποκαταστάθηκαν".
        // The leading space in " unknown:" makes that replacement match only after a separator.
        return Regex.Replace(extra, @"\bSpan (\d+)", "Θύρα SIM $1")
            .Replace("Greek capitals restored", "τα ελληνικά κεφαλαία αποκαταστάθηκαν")
            .Replace("Greek letters rebuilt", "τα ελληνικά γράμματα που χάθηκαν στην πύλη αποκαταστάθηκαν")
            .Replace(" unknown:", " άγνωστα:")
            .Replace("gateway sent:", "η πύλη έστειλε:");
    }
}
