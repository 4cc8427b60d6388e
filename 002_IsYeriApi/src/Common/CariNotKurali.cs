namespace IsYeriApi.Common;

/// <summary>
/// Cari not alanı kuralları. Saf yardımcı.
/// </summary>
public static class CariNotKurali
{
    /// <summary>Not alanının azami uzunluğu.</summary>
    public const int Azami = 4000;

    /// <summary>
    /// Satır sonlarını <c>\n</c> biçimine indirger ve metni kırpar; boş kalan not <c>null</c> olur.
    /// </summary>
    public static string Temizle(string? metin)
    {
        // Whitespace-only or null notes become null despite the non-nullable return type.
        if (string.IsNullOrWhiteSpace(metin))
            return null!;
        // Lone "\r" (old Mac style) is also turned into "\n" after "\r\n" pairs are handled, so no
        // "\n\n" is produced.
        var temiz = metin.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        return temiz.Length is not 0 ? temiz : null!;
    }

    /// <summary>İki notu temizlenmiş hâlleriyle sıralı (ordinal) karşılaştırır.</summary>
    public static bool Esit(string? a, string? b) =>
        string.Equals(Temizle(a), Temizle(b), StringComparison.Ordinal);

    /// <summary>Temizlenmiş notun satır sonlarını ERP'nin <c>\r\n</c> biçimine çevirir.</summary>
    public static string? MikroBicimi(string? temizMetin) =>
        temizMetin?.Replace("\n", "\r\n");
}
