using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Musteri uygulamasi icin urun listesi satirlarini tasiyan DTO.
/// </summary>
public sealed record MusteriUrunFiyatDto(
    [property: JsonPropertyName("StokKod")] string StokKod,
    [property: JsonPropertyName("StokIsim")] string StokIsim,
    [property: JsonPropertyName("BirimAdi")] string? BirimAdi,
    [property: JsonPropertyName("BirimFiyat")] decimal BirimFiyat,
    [property: JsonPropertyName("BrutFiyat")] decimal BrutFiyat,
    [property: JsonPropertyName("IskontoOranlari")] IReadOnlyList<decimal> IskontoOranlari,
    [property: JsonPropertyName("KdvOrani")] decimal KdvOrani,
    [property: JsonPropertyName("Birim2Ad")] string? Birim2Ad,
    [property: JsonPropertyName("Birim2Carpan")] decimal Birim2Carpan,
    [property: JsonPropertyName("Birim3Ad")] string? Birim3Ad,
    [property: JsonPropertyName("Birim3Carpan")] decimal Birim3Carpan);
