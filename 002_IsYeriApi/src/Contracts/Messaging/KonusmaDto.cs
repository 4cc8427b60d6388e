/*
 * Immutable records that serialize a conversation and its participants as JSON, with each
 * property's JSON name pinned by an attribute so a serializer naming policy cannot rename it. A
 * conversation record nests participant records, both as a single nullable counterpart and as a
 * member list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IsYeriApi.Contracts.Messaging;

/// <summary>
/// Durum is the only optional constructor parameter, so it must stay last; omitting it, including
/// when System.Text.Json deserializes JSON lacking that key, yields "acik".
/// </summary>
public sealed record KonusmaDto(
    [property: JsonPropertyName("Id")] long Id,
    [property: JsonPropertyName("Tip")] string Tip,
    [property: JsonPropertyName("Ad")] string Ad,
    [property: JsonPropertyName("OlusturanKullaniciId")] int OlusturanKullaniciId,
    [property: JsonPropertyName("OlusturmaTarihi")] DateTime OlusturmaTarihi,
    [property: JsonPropertyName("SonMesajTarihi")] DateTime? SonMesajTarihi,
    [property: JsonPropertyName("SonMesajOnizleme")] string? SonMesajOnizleme,
    [property: JsonPropertyName("SonMesajGonderenAd")] string? SonMesajGonderenAd,
    [property: JsonPropertyName("OkunmamisSayisi")] int OkunmamisSayisi,
    [property: JsonPropertyName("KarsiTaraf")] KonusmaKatilimciDto? KarsiTaraf,
    [property: JsonPropertyName("Uyeler")] IReadOnlyList<KonusmaKatilimciDto> Uyeler,
    [property: JsonPropertyName("Durum")] string Durum = "acik"
);

/// <summary>
/// SonGorulme is nullable, so a participant can have no recorded last-seen time.
/// </summary>
public sealed record KonusmaKatilimciDto(
    [property: JsonPropertyName("KullaniciId")] int KullaniciId,
    [property: JsonPropertyName("KullaniciAdi")] string KullaniciAdi,
    [property: JsonPropertyName("AdSoyad")] string AdSoyad,
    [property: JsonPropertyName("Rol")] string Rol,
    [property: JsonPropertyName("Online")] bool Online,
    [property: JsonPropertyName("SonGorulme")] DateTime? SonGorulme
);
