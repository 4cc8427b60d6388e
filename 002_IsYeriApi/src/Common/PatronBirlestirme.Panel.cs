/*
 * Merges per-company dashboard results into one summary panel. Each public method first keeps only
 * results that carry a value. When the view is not consolidated and exactly one value came back,
 * that value is returned unchanged. Otherwise a new DTO is built: amounts are summed and then
 * rounded once through Y, lists are concatenated and re-sorted, and failing companies are listed
 * through Hatalar. Explanatory notes get a company label prefix so their origin stays visible
 * after merging.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Özet panelinin birleştirilmesi (hesap paneli, çek-senet, akış, notlar).
/// </summary>
public static partial class PatronBirlestirme
{
    /// <summary>
    /// Hata dönen firmaları firma kodu ve mesajla listeler.
    /// </summary>
    private static List<PatronFirmaHatasiDto> Hatalar<T>(IReadOnlyList<PatronFirmaSonucu<T>> sonuclar) where T : class =>
        sonuclar.Where(s => s.Hata is not null)
            .Select(s => new PatronFirmaHatasiDto { FirmaKod = s.Firma.Kod, Mesaj = s.Hata })
            .ToList();

    /// <summary>
    /// Değer dönen firmaların sonuçları.
    /// </summary>
    private static List<T> Degerler<T>(IReadOnlyList<PatronFirmaSonucu<T>> sonuclar) where T : class =>
        sonuclar.Where(s => s.Deger is not null)
            .Select(s => s.Deger!)
            .ToList();

    /// <summary>
    /// Rounding is applied to finished sums, not to each member's value, so each total is rounded
    /// only once.
    /// </summary>
    private static decimal Y(decimal d) => PatronHesapHesabi.Yuvarla(d);

    /// <summary>
    /// Hesap panelini firmalar arasında birleştirir; konsolide değilken tek firma varsa onun paneli aynen döner.
    /// Hesaplar görünen bakiyeye göre sıralanır, notlar firma önekli tutulur.
    /// </summary>
    public static PatronHesapPaneliDto HesapPaneli(
        IReadOnlyList<PatronFirmaSonucu<PatronHesapPaneliDto>> sonuclar,
        string secim,
        bool konsolide)
    {
        // Hatalar and Degerler filter on different fields, so failed companies are still reported
        // through FirmaHatalari when other companies succeed.
        var basarili = Degerler(sonuclar);
        // When konsolide is true, even a single success is rebuilt, so Firma and Konsolide reflect
        // the caller's selection.
        if (!konsolide && basarili.Count == 1) return basarili[0];

        // Descriptive metadata comes from the first successful member. With no successes, the
        // strings become empty and Onekler an empty list. The sums become 0, and the date Min
        // calls yield null.
        var ilk = basarili.FirstOrDefault();
        var kaynak = ilk?.Kaynak ?? "";

        // Accounts are ordered by descending balance, then by name, then by code. For example,
        // balances 500 (B), 500 (A) and 200 come out as A, B, then the 200 account. The list is
        // built once because the "ticari" branch below also groups it.
        var hesaplar = basarili
            .SelectMany(p => p.Hesaplar)
            .OrderByDescending(h => h.Bakiye)
            .ThenBy(h => h.Ad)
            .ThenBy(h => h.Kod)
            .ToList();

        // The date fields take the earliest non-null date across members and are null only when
        // every member lacks one. For non-"ticari" sources, groups are deduplicated by code
        // case-insensitively, keeping the first seen, then sorted ordinally.
        var panel = new PatronHesapPaneliDto
        {
            Anahtar = ilk?.Anahtar ?? "",
            Baslik = ilk?.Baslik ?? "",
            Yon = ilk?.Yon ?? "",
            Kaynak = kaynak,
            Onekler = ilk?.Onekler ?? [],
            Firma = secim,
            Konsolide = konsolide,
            Toplam = Y(basarili.Sum(p => p.Toplam)),
            MuhasebeSonFisTarihi = basarili.Where(p => p.MuhasebeSonFisTarihi is not null)
                .Select(p => p.MuhasebeSonFisTarihi).Min(),
            SonKayitTarihi = basarili.Where(p => p.SonKayitTarihi is not null)
                .Select(p => p.SonKayitTarihi).Min(),
            Hesaplar = hesaplar,
            DovizliHesaplar = basarili.SelectMany(p => p.DovizliHesaplar)
                .OrderByDescending(h => h.Bakiye).ThenBy(h => h.Ad).ThenBy(h => h.Kod)
                .ToList(),
            DovizliTl = DovizliTl(basarili),
            Gruplar = kaynak == "ticari"
                ? PatronTicariHesabi.Gruplar(hesaplar)
                : basarili.SelectMany(p => p.Gruplar)
                    .GroupBy(g => g.Kod, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderBy(g => g.Kod, StringComparer.Ordinal)
                    .ToList(),
            Notlar = FirmaOnekli(sonuclar, p => p.Notlar),
            Akis = AyBirlestir(basarili.Select(p => p.Akis), a => a.Ay, (ay, ls) => new PatronAkisAyiDto
            {
                Ay = ay,
                Artis = Y(ls.Sum(a => a.Artis)),
                Azalis = Y(ls.Sum(a => a.Azalis)),
                Net = Y(ls.Sum(a => a.Net)),
            }),
            Bankalar = PatronBankaDokumu.Birlestir(basarili.Select(p => p.Bankalar)),
            BakiyeSeriler = PatronBankaDokumu.BakiyeSerileri(basarili),
            FirmaHatalari = Hatalar(sonuclar),
        };
        return panel;
    }

    /// <summary>
    /// Döviz hesaplarını TL'ye çevirme özeti. Hiçbir üyede özet yoksa null.
    /// </summary>
    private static PatronDovizliTlDto? DovizliTl(IReadOnlyList<PatronHesapPaneliDto> d)
    {
        // Only members that produced a conversion summary contribute cards.
        var kartlar = d.Where(x => x.DovizliTl is not null).Select(x => x.DovizliTl!).ToList();
        // No member had a summary, so the merged panel has none either.
        if (kartlar.Count == 0) return null;
        // Foreign accounts of members without a summary all count as unconverted. For example, one
        // member reporting 2 unconverted plus another with 3 foreign accounts and no summary gives
        // 5. The rate date is the earliest card's, and the rate type comes from the first card.
        return new PatronDovizliTlDto
        {
            Toplam = Y(kartlar.Sum(x => x.Toplam)),
            KartSayisi = kartlar.Sum(x => x.KartSayisi),
            CevrilemeyenKart = kartlar.Sum(x => x.CevrilemeyenKart) + d.Where(x => x.DovizliTl is null).Sum(x => x.DovizliHesaplar.Count),
            KurTarihi = kartlar.Min(x => x.KurTarihi),
            KurTuru = kartlar[0].KurTuru,
        };
    }

    /// <summary>
    /// Açıklayıcı notları birleşik panelde firma önekli tutar: "Banka C: 18 banka hesabı karttan yok".
    /// </summary>
    private static List<string> FirmaOnekli<T>(IReadOnlyList<PatronFirmaSonucu<T>> sonuclar,
        Func<T, IReadOnlyList<string>> notlar) where T : class =>
        sonuclar.Where(s => s.Deger is not null)
            .SelectMany(s => notlar(s.Deger!).Select(n => FirmaEtiketi(s.Firma) + ": " + n))
            .ToList();

    /// <summary>
    /// Firmanın adı varsa kırpılmış adı, yoksa kodu.
    /// </summary>
    internal static string FirmaEtiketi(CalismaFirmasi f) =>
        !string.IsNullOrWhiteSpace(f.Ad) ? f.Ad.Trim() : f.Kod;

    /// <summary>
    /// Çek/Senet: konsolide üyeler yön sınıflarıyla birleşir.
    /// </summary>
    public static PatronCekSenetDto CekSenet(
        IReadOnlyList<PatronFirmaSonucu<PatronCekSenetDto>> sonuclar, string secim, bool konsolide)
    {
        var basarili = Degerler(sonuclar);
        // The same single-result shortcut as HesapPaneli applies.
        if (!konsolide && basarili.Count == 1) return basarili[0];
        // GecikmisPencereGun comes from the first successful member, or 0 when none succeeded.
        return new PatronCekSenetDto
        {
            Firma = secim,
            Konsolide = konsolide,
            Tahsil = Yon(basarili.Select(x => x.Tahsil).ToList()),
            Odeme = Yon(basarili.Select(x => x.Odeme).ToList()),
            Sorunlu = Topla(basarili.Select(x => x.Sorunlu)),
            CiroRiski = Topla(basarili.Select(x => x.CiroRiski)),
            GecikmisPencereGun = basarili.FirstOrDefault()?.GecikmisPencereGun ?? 0,
            FirmaHatalari = Hatalar(sonuclar),
            GrupIciElenen = PatronGrupIci.Birlestir(sonuclar, x => x.GrupIciElenen,
                PatronGrupIci.CekFarkNotu),
        };
    }
}
