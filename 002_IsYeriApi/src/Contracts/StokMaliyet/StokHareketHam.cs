namespace IsYeriApi.Contracts.StokMaliyet;

/// <summary>
/// STOK_HAREKETLERI tablosundan okunan ham hareket satir (V066).
/// </summary>
public sealed record StokHareketHam(
    Guid SthGuid,
    string StokKodu,
    DateOnly Tarih,
    byte SthTip,
    byte SthEvrakTip,
    byte SthNormalIade,
    decimal Miktar,
    decimal? BirimFiyat,
    decimal? Tutar,
    decimal? Iskonto1,
    decimal? Iskonto2,
    decimal? Iskonto3,
    decimal? Iskonto4,
    decimal? Iskonto5,
    decimal? Iskonto6,
    string? Seri,
    int? Sira,
    DateTime CreateDate,
    string? CariKodu = null);
