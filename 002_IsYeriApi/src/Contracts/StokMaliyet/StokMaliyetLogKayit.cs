/*
 * Immutable row record with five required fields, including a Guid and a DateOnly, then six
 * nullable decimals that may be null.
 */
namespace IsYeriApi.Contracts.StokMaliyet;

public sealed record StokMaliyetLogKayit(
    Guid SthGuid,
    string StokKodu,
    DateOnly Tarih,
    string HareketTipi,
    decimal Miktar,
    decimal? NetDalrezaTl,
    decimal? NetSatisTl,
    decimal? Kur,
    decimal? HesaplananDolar,
    decimal? KilitliDolarSonrasi,
    decimal? TlMaliyetiAninda);
