namespace IsYeriApi.Common;

/// <summary>
/// İade edilen faturanın referans bilgilerini (numara, tarih) doğrular.
/// </summary>
public static class IadeReferansKurali
{
    /// <summary>Fatura numarasının azami uzunluğu.</summary>
    public const int NoAzami = 25;

    /// <summary>
    /// Mikro'nun tarih alanındaki boş değer (OLE sıfır tarihi).
    /// </summary>
    public static readonly DateTime MikroBosTarih = new(1899, 12, 30);

    /// <summary>Kabul edilen en eski fatura tarihi.</summary>
    public static readonly DateTime EnEskiTarih = new(2000, 1, 1);

    public readonly record struct Sonuc(
        bool Gecerli,
        bool Temizle,
        string No,
        DateTime? Tarih,
        string? Hata)
    {
        /// <summary>
        /// A rejection is never valid and never clears, with an empty number and no date.
        /// </summary>
        internal static Sonuc Ret(string hata) => new(false, false, "", null, hata);
    }

    /// <summary>
    /// İade bilgilerini doğrular/normalize eder. Numara ve tarih ikisi de boşsa
    /// bilgiler temizlenir.
    /// </summary>
    public static Sonuc Degerlendir(string? no, DateTime? tarih, DateTime bugun,
        DateTime? iadeBelgeTarihi = null)
    {
        // The number is trimmed and upper-cased first, so the length limit and the stored value
        // use the normalized form.
        string v = (no ?? "").Trim().ToUpperInvariant();
        DateTime? t = tarih?.Date;

        // Both empty means the reference is cleared and the result is valid with Temizle set; only
        // one of the two is an error.
        if (v.Length == 0 && t is null)
            return new Sonuc(true, true, "", null, null);
        if (v.Length == 0)
            return Sonuc.Ret("İade edilen faturanın numarası da girilmeli.");
        if (t is null)
            return Sonuc.Ret("İade edilen faturanın tarihi de girilmeli.");

        if (v.Length > NoAzami)
            return Sonuc.Ret(
                $"Fatura numarası en fazla {NoAzami} karakter olabilir (girilen: {v.Length}).");
        if (v.Any(char.IsControl))
            return Sonuc.Ret("Fatura numarasında geçersiz karakter var.");

        // Dates before EnEskiTarih, including MikroBosTarih, are rejected as invalid.
        if (t!.Value < EnEskiTarih)
            return Sonuc.Ret("İade edilen faturanın tarihi geçersiz.");
        if (t.Value > bugun.Date)
            return Sonuc.Ret("İade edilen faturanın tarihi gelecekte olamaz.");

        // The returned invoice cannot be dated after the return invoice; only the day part is
        // compared.
        if (iadeBelgeTarihi.HasValue && t.Value > iadeBelgeTarihi.Value.Date)
            return Sonuc.Ret(
                $"İade edilen faturanın tarihi ({Gun(t.Value)}), iade faturasının tarihinden ({Gun(iadeBelgeTarihi.Value)}) sonra olamaz.");

        return new Sonuc(true, false, v, t, null);
    }

    private static string Gun(DateTime t) => t.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
