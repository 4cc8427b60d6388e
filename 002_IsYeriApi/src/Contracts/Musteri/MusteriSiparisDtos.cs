/*
 * Positional records for an order-create request built from stock-code and quantity lines, its
 * summary reply, and order-line cancellation.
 */
namespace IsYeriApi.Contracts.Musteri;

public sealed record MusteriSiparisSatirIstekDto(string StokKod, decimal Miktar);

public sealed record MusteriSiparisOlusturIstekDto(
    string? Aciklama,
    string? IstekKimligi,
    IReadOnlyList<MusteriSiparisSatirIstekDto> Satirlar);

public sealed record MusteriSiparisOlusturYanitDto(
    string Seri,
    int Sira,
    int SatirSayisi,
    decimal GenelToplam);

/// <summary>
/// SatirNo is nullable, and Uid defaults to null, so callers may omit it.
/// </summary>
public sealed record MusteriSiparisIptalSatirDto(
    string Seri,
    int Sira,
    int? SatirNo,
    Guid? Uid = null);

/// <summary>
/// Kapatilan is the number of order lines the cancellation closed.
/// </summary>
public sealed record MusteriSiparisIptalYanitDto(int Kapatilan);
