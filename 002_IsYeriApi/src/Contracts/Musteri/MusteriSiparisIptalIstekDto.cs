namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Müşterinin iptal etmek istediği bekleyen sipariş kalemleri.
/// </summary>
public sealed record MusteriSiparisIptalIstekDto(IReadOnlyList<MusteriSiparisIptalSatirDto>? Satirlar);
