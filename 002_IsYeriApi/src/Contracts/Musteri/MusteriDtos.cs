/*
 * Immutable records define the shapes of data this API exchanges: a header with a row count, grand
 * total and status; its line items; products with two extra units and their multipliers; and
 * product lists tagged with a version string.
 */
namespace IsYeriApi.Contracts.Musteri;

public sealed record MusteriTeklifDto(
    string Seri,
    int Sira,
    DateTime Tarih,
    int SatirSayisi,
    decimal GenelToplam,
    string Durum);

public sealed record MusteriTeklifKalemDto(
    string StokKod,
    string StokIsim,
    decimal Miktar,
    string Birim,
    decimal BirimFiyat,
    decimal SatirToplam);

public sealed record MusteriTeklifKalemlerDto(
    MusteriTeklifDto Baslik,
    IReadOnlyList<MusteriTeklifKalemDto> Satirlar);

public sealed record MusteriUrunDto(
    string Kod,
    string Isim,
    string Birim,
    string Birim2Ad,
    decimal Birim2Carpan,
    string Birim3Ad,
    decimal Birim3Carpan);

public sealed record MusteriUrunListeDto(
    string Version,
    IReadOnlyList<MusteriUrunDto> Items);

public sealed record MusteriUrunSurumDto(string Version);
