namespace IsYeriApi.Contracts.SiparisAksiyon;

/// <summary>Portal iptaliyle kapatılan sipariş satırı; alanlar PortalKapatSql'in son SELECT sırasıyla.</summary>
public sealed record PortalKapatilanSatir(
    string? Seri,
    int Sira,
    int SatirNo,
    string? BelgeNo,
    string? SaticiKodu,
    string? CariKodu,
    string? CariUnvan,
    string? StokKodu,
    string? StokAdi,
    double AcikMiktar,
    string? BirimAdi);
