namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Portal sipariş özeti satırı.
/// </summary>
public sealed record PortalSiparisOzeti(
    string CariKod,
    string Baslik,
    string SaticiKodu,
    string BelgeNo,
    int KalemSayisi,
    string StokAdi,
    decimal Miktar,
    string BirimAdi);
