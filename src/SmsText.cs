namespace ValsaVo.Desktop;

/// <summary>How long a text is as SMS: GSM 7-bit when every character has a GSM code, else UCS-2.</summary>
public static class SmsText
{
    // The GSM 03.38 default alphabet (the escape code left out), and the extension table whose
    // characters take an escape and so count two.
    private const string Gsm = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
    private const string GsmExtension = "\f^{}\\[~]|€";

    private static bool IsGsm(string text) => text.All(ch => Gsm.IndexOf(ch) >= 0 || GsmExtension.IndexOf(ch) >= 0);

    /// <summary>
    /// The characters as the network counts them, and the SMS parts they take: one part holds 160
    /// GSM or 70 UCS-2 characters; longer texts are split into parts of 153 or 67, the rest of
    /// each part carrying the header that joins them.
    /// </summary>
    public static (int Chars, int Parts) Measure(string text)
    {
        if (IsGsm(text))
        {
            var n = text.Sum(ch => GsmExtension.IndexOf(ch) >= 0 ? 2 : 1);
            return (n, n <= 160 ? 1 : (n + 152) / 153);
        }
        return (text.Length, text.Length <= 70 ? 1 : (text.Length + 66) / 67);
    }

    public static string Describe(string text)
    {
        var (chars, parts) = Measure(text);
        return L.F(IsGsm(text) ? "{0} chars · {1} SMS · GSM: 160 per SMS" : "{0} chars · {1} SMS · Unicode (Greek): 70 per SMS", chars, parts);
    }
}
