namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Müşterinin carilerine çıkan satış ya da müşteriden dönen iade stok hareketi satırı.
/// </summary>
public sealed record MusteriStokHareketDto(
    string Guid,
    DateTime Tarih,
    int EvrakTip,
    int Tip,
    string? Seri,
    int Sira,
    string? BelgeNo,
    string? Aciklama,
    string StokKod,
    string StokIsim,
    decimal Miktar,
    string? Birim,
    decimal Tutar,
    decimal BirimFiyat,
    decimal Iskonto1Oran,
    decimal Iskonto2Oran,
    decimal Iskonto3Oran,
    decimal GenelTutar,
    bool Iade);
