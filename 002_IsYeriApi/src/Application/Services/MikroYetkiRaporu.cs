namespace IsYeriApi.Application.Services;

/// <summary>Yoklanacak tek bir izin: tablo, yetki, isteğe bağlı kolon ve bu izni isteyen modüller.</summary>
public sealed record YetkiSorusu(string Tablo, string Yetki, string? Kolon, IReadOnlyList<string> Moduller)
{
    /// <summary>Loglarda okunacak hali (ör. <c>STOKLAR SELECT (sto_isim)</c>).</summary>
    public string Etiket => Kolon is null ? $"{Tablo} {Yetki}" : $"{Tablo} {Yetki} ({Kolon})";
}

/// <summary>Eksik bir izin + üstünde sorulduğu veritabanı (boş olabilir).</summary>
public sealed record EksikYetki(string Veritabani, YetkiSorusu Soru);

/// <summary>
/// Mikro yetki denetiminin sonucu. Üç halden biridir: TEMİZ (eksik yok), EKSİK (<see cref="Eksikler"/>),
/// KOŞAMADI (<see cref="Hata"/>).
/// </summary>
public sealed record MikroYetkiRaporu(
    int Yoklanan,
    IReadOnlyList<EksikYetki> Eksikler,
    IReadOnlyList<YetkiSorusu> Belirsizler,
    string? Hata)
{
    /// <summary>
    /// Zero checked and empty lists mark that no result exists; callers must look at Hata, not
    /// Yoklanan.
    /// </summary>
    public static MikroYetkiRaporu Kosamadi(string hata) => new(0, Array.Empty<EksikYetki>(), Array.Empty<YetkiSorusu>(), hata);

    /// <summary>Eksik yoksa ve yoklama koştu ise — <see cref="Belirsizler"/> eksik SAYILMAZ, ayrı raporlanır.</summary>
    public bool Temiz => Hata is null && Eksikler.Count == 0;

    /// <summary>Eksiklerin hangi Mikro modüllerini etkilediği (yönetici hangi modüllerin etkilendiğini
    /// bilsin diye).</summary>
    public IReadOnlyList<string> EtkilenenModuller =>
        [.. Eksikler.SelectMany(e => e.Soru.Moduller).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase)];
}
