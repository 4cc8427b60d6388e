namespace IsYeriApi.Common;

/// <summary>
/// Lisans durumunun kademesi ve ayrıntıları.
/// </summary>
public sealed record LisansDurumu(
    SistemAskiKademe Kademe,
    string? Mesaj,
    string? Unvan,
    DateOnly? Bitis,
    int? KalanGun,
    IReadOnlyList<string> Moduller,
    IReadOnlyList<string> Ekranlar,
    DateTime? SonBasariliUtc,
    DateTime? SonDenemeUtc = null,
    string? SonHata = null,
    bool SunucuUygula = false,
    string? YayinSurumu = null)
{
    /// <summary>Lisans mekanizması etkin değilken dönen durum.</summary>
    public static readonly LisansDurumu Yok = new(
        SistemAskiKademe.Normal, null, null, null, null, [], [], null);

    /// <summary>
    /// Son başarılı yenilemeden bu yana geçen süre; hiç başarılı yenileme yoksa null.
    /// </summary>
    public TimeSpan? BasarisizSuresi(DateTime simdiUtc)
        => SonBasariliUtc is { } basari ? simdiUtc - basari : null;
}

/// <summary>
/// Maps the raw tier text to a tier. Matching is trimmed and case-insensitive, so " Salt_Okunur "
/// resolves to SaltOkunur.
/// </summary>
public static class LisansKademeEslemesi
{
    /// <summary>
    /// Ham kademe metnini çözer. Tanınmayan, boş olmayan bir değerde
    /// <paramref name="taninmadi"/> true olur ve <see cref="SistemAskiKademe.Normal"/> döner.
    /// </summary>
    public static SistemAskiKademe Coz(string? ham, out bool taninmadi)
    {
        taninmadi = false;
        switch (ham?.Trim().ToLowerInvariant())
        {
            case "normal": return SistemAskiKademe.Normal;
            case "uyari": return SistemAskiKademe.Uyari;
            case "salt_okunur": return SistemAskiKademe.SaltOkunur;
            case "aski": return SistemAskiKademe.Aski;
            default:
                // Null or blank text falls back to Normal without being flagged. Only real,
                // unknown text sets the flag.
                taninmadi = !string.IsNullOrWhiteSpace(ham);
                return SistemAskiKademe.Normal;
        }
    }
}
