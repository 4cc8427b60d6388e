/*
 * Cleans and length-checks a cari's connection-terms text, passes the write to the repository,
 * logs by outcome and turns the repository's status into a response with a success flag, a status
 * code and a user message. The expected text from the request is cleaned by the same rule and sent
 * along with the new text. On a Cakisma outcome the repository's current text is returned so the
 * user can compare before saving again. EkleyenAsync reads the latest entries for a cari, with
 * EkleyenAzami as the count limit passed to the repository.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Cari "bağlantı şartları" metni: yazma ve son ekleyenlerin listesi.
/// </summary>
public sealed class CariNotService
{
    /// <summary>
    /// Limit passed to SonKayitlarAsync. Being a public const, its value is compiled into any
    /// assembly that reads it.
    /// </summary>
    public const int EkleyenAzami = 5;

    private readonly ICariNotRepository _repo;
    private readonly Microsoft.Extensions.Logging.ILogger<CariNotService> _log;

    public CariNotService(ICariNotRepository repo, Microsoft.Extensions.Logging.ILogger<CariNotService> logger)
    {
        _repo = repo;
        _log = logger;
    }

    /// <summary>Kaydı yazar ve sonucu döner.
    /// yalnizIlkEkleme → yalnız, bağlantı şartı OLMAYAN cariye ilk ekleme yapar
    /// (mevcut şart varsa reddedilir).</summary>
    public async Task<CariBaglantiSartiYanitDto> YazAsync(
        string cariKod, CariBaglantiSartiIstekDto istek, int kullaniciId, string kullaniciAdi,
        bool yalnizIlkEkleme = false, CancellationToken ct = default)
    {
        // A whitespace-only code is rejected before any repository call. Valid codes are trimmed
        // before use.
        if (string.IsNullOrWhiteSpace(cariKod))
            throw new ArgumentException("Cari kodu gerekli.");

        // Kurallı temizlik.
        var temiz = CariNotKurali.Temizle(istek.Metin);
        // The limit is checked on the cleaned text, so it applies after CariNotKurali.Temizle. A
        // null result, meaning no text is left, skips the check.
        if (temiz != null && temiz.Length > 4000)
            throw new ArgumentException($"Bağlantı şartları en fazla {4000} karakter olabilir.");
        var beklenen = CariNotKurali.Temizle(istek.BeklenenMetin);

        // In first-add mode the cleaned new text must be non-null and there must be no expected
        // text. Clearing (temiz null) or editing an existing entry (beklenen set) throws.
        if (yalnizIlkEkleme && (temiz == null || beklenen != null))
            throw new ArgumentException("Yalnızca bağlantı şartı olmayan cariye ekleme yapabilirsiniz.");

        var sonuc = await _repo.YazAsync(
            new CariNotYazParam(cariKod.Trim(), temiz, beklenen, kullaniciId, kullaniciAdi), ct);

        // Only the two setup failures and the two real changes are logged. DegisiklikYok, CariYok
        // and Cakisma pass without a log entry.
        switch (sonuc.Durum)
        {
            case CariNotYazDurumu.TabloYok:
                _log.LogError("Cari bağlantı şartı yazılamadı: APP_CARI_NOT_LOG yok (sql/cari_baglanti_sarti_yazma.sql koşmamış).");
                break;
            case CariNotYazDurumu.YetkiYok:
                _log.LogError("Cari bağlantı şartı yazılamadı: uygulama SQL girişinin mye_TextData INSERT/UPDATE ya da log INSERT yetkisi yok (sql/cari_baglanti_sarti_yazma.sql).");
                break;
            case CariNotYazDurumu.Kaydedildi:
            case CariNotYazDurumu.Silindi:
                _log.LogInformation("Cari bağlantı şartı {Islem}: cari={Cari} (yazan={Kul})",
                    sonuc.Durum == CariNotYazDurumu.Silindi ? "temizlendi" : "kaydedildi", cariKod, kullaniciAdi);
                break;
        }

        // Text is returned only for Kaydedildi, DegisiklikYok and Cakisma. The discard arm covers
        // TabloYok and any other status value.
        return sonuc.Durum switch
        {
            CariNotYazDurumu.Kaydedildi      => Yanit(true,  "KAYDEDILDI",      "Bağlantı şartları kaydedildi.",            sonuc.Mevcut),
            CariNotYazDurumu.Silindi         => Yanit(true,  "SILINDI",         "Bağlantı şartları temizlendi.",            null),
            CariNotYazDurumu.DegisiklikYok   => Yanit(true,  "DEGISIKLIK_YOK",  "Değişiklik yok.",                          sonuc.Mevcut),
            CariNotYazDurumu.CariYok         => Yanit(false, "CARI_YOK",        "Cari bulunamadı.",                         null),
            CariNotYazDurumu.Cakisma         => Yanit(false, "CAKISMA",         "Bağlantı şartları siz düzenlerken başka biri tarafından değiştirildi. Güncel metin yüklendi; değişikliğinizi kontrol edip yeniden kaydedin.", sonuc.Mevcut),
            CariNotYazDurumu.YetkiYok        => Yanit(false, "YETKI_YOK",       "Bağlantı şartları henüz kaydedilemiyor: veritabanı yetkisi tamamlanmamış. Yöneticinize bildirin.", null),
            _                                => Yanit(false, "TABLO_YOK",       "Bağlantı şartları henüz kaydedilemiyor: sunucu tarafı kurulumu tamamlanmamış. Yöneticinize bildirin.", null),
        };
    }

    /// <summary>Cariye ait son kayıtlar: "son 5 kişi".</summary>
    public async Task<CariBaglantiSartiEkleyenDto> EkleyenAsync(string cariKod, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cariKod))
            throw new ArgumentException("Cari kodu gerekli.");

        // The code is trimmed here too, so it reaches the repository in the same form as in
        // YazAsync.
        var kayitlar = await _repo.SonKayitlarAsync(cariKod.Trim(), EkleyenAzami, ct);
        return new CariBaglantiSartiEkleyenDto
        {
            Kayitlar = kayitlar.Select(k => new CariBaglantiSartiKayitDto(
                k.ZamanUtc, k.KullaniciId, k.KullaniciAdi, k.AdSoyad, k.Rol, k.Islem)).ToList()
        };
    }

    /// <summary>
    /// Every response text, null included, passes through CariNotKurali.MikroBicimi before it is
    /// returned.
    /// </summary>
    private static CariBaglantiSartiYanitDto Yanit(bool basarili, string durum, string mesaj, string? temizMetin)
        => new()
        {
            Basarili = basarili,
            Durum = durum,
            Mesaj = mesaj,
            Metin = CariNotKurali.MikroBicimi(temizMetin),
        };
}
