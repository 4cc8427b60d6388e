using IsYeriApi.Common;

namespace IsYeriApi.Application.Services;

/// <summary>
/// SQL bağlantı denemesinin sonucu. Teşhis kategorisi ve güvenlik uyarısı
/// rapor satırlarında somutlaşır (§15.4).
/// </summary>
public sealed record SqlDenemeSonucu(
    bool Basarili,
    IReadOnlyList<string> Veritabanlari,
    string? Hata,
    SqlTeshis Teshis,
    string? SurumAdi = null,
    bool TlsUyarisi = false,
    int? HataNo = null,
    bool SifrelemeKapatildi = false,
    IReadOnlyDictionary<string, string>? Unvanlar = null);

/// <summary>Sunucu arama sonucundaki bir öneri (§15.3).</summary>
public sealed record SunucuOnerisi(string Sunucu, string Etiket, bool Yerel);

/// <summary>
/// Numaralı SQL'in DBA yoluyla uygulanmasının sonucu (§13.2 Adım 6).
/// </summary>
public sealed record SemaKurulumRaporu(
    bool Basarili,
    string? HataKodu,
    string Mesaj,
    string? LoginAdi,
    string? Sifre,
    int Uygulanan,
    int Atlanan,
    IReadOnlyList<string> Uyarilar,
    bool DbaYolu,
    bool SemaVar,
    string? UygulamaVeritabani = null,
    int SynonymSayisi = 0,
    System.Text.Json.Nodes.JsonObject? Satici = null,
    string? MerkeziVeritabani = null)
{
    /// <summary>
    /// Builds a failed report: no login or password, zero applied and skipped counts, no warnings,
    /// and the DBA path marked as not taken. Only the existence of the schema can be passed in. The
    /// optional trailing fields keep their defaults, so the synonym count stays zero.
    /// </summary>
    public static SemaKurulumRaporu Hata(string kod, string mesaj, bool semaVar = false)
        => new(false, kod, mesaj, null, null, 0, 0, [], false, semaVar);
}
