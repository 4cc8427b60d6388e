/*
 * Declares data contracts: an init-only class for an updater trigger reply, and positional records
 * for the updater's last result and a Nabiz screen snapshot that nests further records and
 * read-only lists.
 */
namespace IsYeriApi.Contracts.Gelistirici;

// === Acik-taraf: guncelleyici tetik ===

/// <summary>GuncelleyiciTetikAsync / GuncelleyiciSonSonucAsync.</summary>
public sealed class GuncelleyiciTetikDto
{
    public bool Baslatildi { get; init; }
    /// <summary>
    /// Defaults to an empty string, so an object initializer that omits Mesaj still yields a
    /// non-null value.
    /// </summary>
    public string Mesaj { get; init; } = "";
    /// <summary>
    /// When omitted, Zaman keeps default(DateTimeOffset), which equals DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset Zaman { get; init; }
}

/// <summary>
/// Every field, including Zaman, is a string, unlike the DateTimeOffset in GuncelleyiciTetikDto;
/// record equality compares all five strings.
/// </summary>
public sealed record GuncelleyiciSonSonucDto(
    string Sonuc,
    string Kurulu,
    string Saglikli,
    string Ayrinti,
    string Zaman);

// === Nabiz ekrani ===

public sealed record NabizDto(
    NabizSimdiDto Simdi,
    NabizBugunDto Bugun,
    IReadOnlyList<NabizSurumDto> Surumler,
    IReadOnlyList<NabizEndpointDto> CokCagrilan,
    IReadOnlyList<NabizEndpointDto> Yavas,
    IReadOnlyList<NabizHataDto> Hatalar,
    IReadOnlyList<NabizKullaniciCihazlariDto> Cihazlar,
    IReadOnlyList<NabizGunlukDto> GunlukAktiflik,
    NabizEIrsaliyeDto EIrsaliye,
    NabizIadeFiyatlamaDto IadeFiyatlama,
    NabizApiCokmeDto? ApiCokme = null,
    IReadOnlyList<string>? Bolumler = null);

/// <summary>F-0100: API cokme / makine kapanmasi paneli.</summary>
public sealed record NabizApiCokmeDto(
    DateTime? IzlemeBaslangicUtc,
    DateTime SurecBaslangicUtc,
    DateTime? SonCokmeUtc,
    string SonCokmeSebep,
    int Son7Gun,
    int Son30Gun,
    DateTime? SonMakineKapanmasiUtc,
    int MakineKapanmasi30Gun,
    IReadOnlyList<NabizApiCokmeKaydiDto> SonKayitlar,
    string Uyari);
