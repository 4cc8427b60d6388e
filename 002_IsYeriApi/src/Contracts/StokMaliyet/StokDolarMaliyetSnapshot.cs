namespace IsYeriApi.Contracts.StokMaliyet;

/// <summary>
/// STOK_DOLAR_MALIYET_SNAPSHOT tablosunun bir satiri (PK = StokKodu).
/// </summary>
public sealed record StokDolarMaliyetSnapshot(
    string StokKodu,
    decimal DolarMaliyeti,
    DateOnly SonGirisTarihi,
    Guid? SonGirisSthGuid,
    string? SonGirisSeri,
    int? SonGirisSira,
    decimal? SonGirisNetDalrezaTl,
    decimal? SonGirisKur);
