using System.Text.Json.Serialization;

namespace IsYeriApi.Common;

// ── Canlı VTYS verisinden normalize edilmiş ham kayıtlar ──────────────────────

/// <summary>PATRON_KREDI_SOZLESMELERI tablosundan bir satır.</summary>
public sealed record PatronKrediSozlesmesiHam(
    string Kod,
    string Aciklama,
    string BankaKod,
    string BankaAd,
    int Tipi,
    int TaksitTipi,
    int TaksitAraligi,
    int TaksitSayisi,
    DateTime? KullanimTarihi,
    decimal KrediTutari,
    decimal KalanAnapara,
    int? DovizCinsi = null,
    decimal? FaizOrani = null,
    DateTime? KapanisTarihi = null);

/// <summary>PATRON_KREDI_TAKSITLERI tablosundan bir satır.</summary>
public sealed record PatronKrediTaksitiHam(
    string SozlesmeKod,
    int TaksitNo,
    DateTime Vade,
    decimal Taksit,
    decimal Anapara,
    decimal OdenenAna,
    decimal Faiz = 0m,
    decimal Bsmv = 0m,
    decimal Kkdf = 0m,
    decimal? KalanAnapara = null,
    string? OdemeEvrakSeri = null,
    int OdemeEvrakSira = 0);
