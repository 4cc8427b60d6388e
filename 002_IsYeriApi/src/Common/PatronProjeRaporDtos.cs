namespace IsYeriApi.Common;

/// <summary>
/// P-009 ADIM 7: Tek bir <c>PATRONPROJE</c> kayıdının satırdan okunmuş HAM hali.
/// Firebird/Patron tarafındaki nullable kolonlar .NET tarafında nullable kalır
/// (sıfıra zorlanmaz) — null = "değer yok" anlamı korunur, sessiz dönüşüm
/// yapılmaz (matris <c>nullable-kolon-sessiz-float</c> ilkesi).
/// </summary>
public sealed record PatronProjeTanimiHam(
    string Kod,
    string Ad,
    int? DurumKodu,     // "D"
    bool Iptal,         // "IP"
    string? GrupKod = null,    // "G1"
    string? MerkezKod = null); // "MK"

/// <summary>
/// P-009 ADIM 7: Tek bir <c>PATRONPROJEFISI</c> satırının HAM hali.
/// </summary>
public sealed record PatronProjeFisiHam(
    string FirmaKod,    // FR
    string ProjeKod,    // PRJKOD
    string HesapKod,    // HSPKOD
    int FisTuru,        // TIP
    decimal Meblag,     // MEBLAG
    DateTime Tarih);    // TREF

/// <summary>
/// P-009 ADIM 7: Tek bir <c>PATRONPROJECARI</c> satırının HAM hali.
/// </summary>
public sealed record PatronProjeCariHam(
    string FirmaKod,    // FR
    string ProjeKod,    // PRJKOD
    int Tip,            // TIP
    decimal Meblag,     // MEBLAG
    DateTime Tarih,     // TREF
    string? CariKod = null);   // CARKOD

/// <summary>
/// P-009 ADIM 7: Tek bir <c>PATRONPROJEFAT</c> satırının HAM hali.
/// PATRONPROJEFAT'ta birim BELGEMALIET'tan farklı olarak <b>DOVIZTUR yoktur</b>
/// (kesin — M4 ADIM 4 keşfi) → para birimi bu seviyede her zaman <c>TL</c>.
/// </summary>
public sealed record PatronProjeFaturaHam(
    string FirmaKod,        // FR
    string ProjeKod,        // PRJKOD
    int EvrakTip,           // BELGETIP — 12 = fatura evrağı (kodda)
    bool Iade,              // IADE
    int Tip,                // TIP — motor P-008'deki gibi yorumlamaz
    int Cinsi,              // SUBE — motor P-008'deki gibi yorumlamaz
    decimal KdvHaricTutar,  // TUTAR
    DateTime Tarih,         // TREF
    int? CariCins = null,          // CINS
    string? CariKod = null);       // CARKOD
