/*
 * Declares the value types and exceptions around cari records: one immutable input record that
 * must be fully filled at construction, two sealed exceptions built from a single string, and two
 * positional records for a note signature entry and a note write. No logic runs here beyond
 * storing values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Every property is required and init-only, so an instance can only be created with all members
/// set in one object initializer, and none can change afterwards.
/// </summary>
public sealed record CariAcmaGirdisi
{
    public required Guid IstekKimligi { get; init; }
    public required string Plaka { get; init; }
    public required string VknTckn { get; init; }
    public required string Unvan { get; init; }
    public required string Unvan2 { get; init; }
    public required string VdaireAdi { get; init; }
    public required string VdaireKodu { get; init; }
    public required string GrupKodu { get; init; }
    public required int OdemePlanNo { get; init; }
    public required string TemsilciKodu { get; init; }
    public required string Email { get; init; }
    public required string Adres { get; init; }
    public required string Il { get; init; }
    public required string Ilce { get; init; }
    public required string PostaKodu { get; init; }
    public required string Telefon { get; init; }
    public required bool EFaturaMukellefi { get; init; }
    public required bool EIrsaliyeMukellefi { get; init; }
    public required string EFaturaAlias { get; init; }
    public required string EIrsaliyeAlias { get; init; }
    public required byte SirketTuru { get; init; }
    public required short MikroKullaniciNo { get; init; }
    public required int KullaniciId { get; init; }
    public required string KullaniciAdi { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two inputs with equal warning contents
    /// but different list instances are not equal.
    /// </summary>
    public required IReadOnlyList<string> Uyarilar { get; init; }
}

/// <summary>
/// The suppression stands because the type keeps only the plate-taking constructor.
/// </summary>
[SuppressMessage("Usage", "CA1032:Add standard constructors",
    Justification = "CariKoduUretilemediException: Mikro cari kodu null/bos dondurdugunde Fırlatılan domain-spesifik hata. Plaka property'si akıllı log ve frontend mesaj icin zorunlu.")]
public sealed class CariKoduUretilemediException : Exception
{
    /// <summary>
    /// The plate is both interpolated into the message and kept separately in Plaka, so handlers
    /// can read it without parsing the message text.
    /// </summary>
    public CariKoduUretilemediException(string plaka)
        : base($"{plaka} plakası için boş cari kodu kalmadı.")
    {
        Plaka = plaka;
    }

    public string Plaka { get; }
}

[SuppressMessage("Usage", "CA1032:Add standard constructors",
    Justification = "GecersizCariAcmaIstegiException: catch bloklarında MapError + ToApiResponse pattern var, parametsiz çağırım CA2201 generic exception uyarısı çıkartır. Domain-spesifik nedir mesaj zorunlu.")]
public sealed class GecersizCariAcmaIstegiException : Exception
{
    /// <summary>
    /// The text is passed unchanged to the base Exception message.
    /// </summary>
    public GecersizCariAcmaIstegiException(string mesaj) : base(mesaj)
    {
    }
}

/// <summary>
/// Cari not imza kaydi.
/// </summary>
/// <param name="ZamanUtc">Imza atildigi UTC zaman.</param>
/// <param name="KullaniciId">Panel kullanici kimligi.</param>
/// <param name="KullaniciAdi">Imzalayan kullanici adi.</param>
/// <param name="AdSoyad">Imza sirasinda gorunen ad soyad.</param>
/// <param name="Rol">Imza sirasindaki yetki rolu.</param>
/// <param name="Islem">Audit islem etiketi.</param>
public sealed record CariNotKayit(
    DateTime ZamanUtc,
    int KullaniciId,
    string KullaniciAdi,
    string AdSoyad,
    string Rol,
    string Islem
);

/// <summary>
/// BeklenenMetin is the only member the type lets be null.
/// </summary>
public sealed record CariNotYazParam(
    string CariKod,
    string YeniMetin,
    string? BeklenenMetin,
    int KullaniciId,
    string KullaniciAdi
);
