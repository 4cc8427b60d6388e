/*
 * Immutable read record with two DateOnly dates, where only TlMaliyetiPlasiyer may be null.
 */
namespace IsYeriApi.Contracts.StokMaliyet;

public sealed record StokMaliyetOkuma(
    string StokKodu,
    decimal DolarMaliyeti,
    decimal GuncelKur,
    decimal TlMaliyeti,
    decimal? TlMaliyetiPlasiyer,
    DateOnly SonGirisTarihi,
    DateOnly KurTarihi);
