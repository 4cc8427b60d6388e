using System;

namespace IsYeriApi.Contracts.Katalog;

/// <summary>Katalog meta verisi (icerik haric)</summary>
public record KatalogDto(
    string Id,
    string Ad,
    string Kategori,
    string Versiyon,
    string DosyaUrl,
    long BoyutByte,
    string OnizlemeUrl);

/// <summary>
/// Katalog onizlemesi: icerik baytlari, degisim damgasi ve istemci onbellegi icin etag.
/// </summary>
public record KatalogOnizlemeDto(byte[] Icerik, DateTimeOffset SonDegisim, string ETag);

/// <summary>Sadece bir katalogun damgasi.</summary>
public record KatalogDamgasi(string Id, string Ad, string Kategori, string Versiyon, DateTime SonDegisimUtc);
