namespace IsYeriApi.Contracts.Gelistirici;

/// <summary>Hangi cihaz/uygulama kitlesini (personel veya müşteri) ele alıyoruz.</summary>
public static class NabizCihazGrubu
{
    /// <summary>
    /// Coz compares against these values after Trim and ToLowerInvariant, so they must stay
    /// lowercase without spaces or Coz can never return them. For example, " Personel " resolves to
    /// "personel".
    /// </summary>
    public const string Personel = "personel";
    /// <summary>
    /// Any other input, including null or empty, resolves to null. A new group needs both a
    /// constant and a matching arm in Coz.
    /// </summary>
    public const string Musteri = "musteri";

    /// <summary>İstemden gelen ham değeri kabul edilen değerlerden birine indirger; değilse null.</summary>
    public static string? Coz(string? grup) => grup?.Trim().ToLowerInvariant() switch
    {
        Personel => Personel,
        Musteri => Musteri,
        _ => null,
    };
}

/// <summary>
/// Bir kullanıcının cihazları + o cihazlarda çalışan platformların sürüm özeti.
/// </summary>
public sealed record NabizKullaniciCihazlariDto(
    int KullaniciId,
    string KullaniciAdi,
    string AdSoyad,
    IReadOnlyList<NabizCihazDto> Cihazlar,
    IReadOnlyList<NabizPlatformKullanimDto> Platformlar);

/// <summary>Bir gruba (personel veya müşteri) ait kullanıcıların cihaz listesi.</summary>
public sealed record NabizCihazGrubuDto(
    string Grup,
    IReadOnlyList<NabizKullaniciCihazlariDto> Kullanicilar);
