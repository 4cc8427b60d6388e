using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Patron'un özel hesap panellerinin (kredi kartı, banka, alınan çekler…) muhasebe tabanından
/// düşürülen tam raporu. Özet, hesap listesi, hareketler ve süre-akışı aynı muhasebe tabanından
/// gelir; panel haritası <see cref="PatronHesapKodlari"/>'da tanımlıdır.
/// </summary>
public static class PatronHesapHesabi
{
    /// <summary>
    /// Bakiye eşiği, mutlak değerle. Altında kalan hesaplar, son hareketi akış penceresinde
    /// değilse listelenmez. Toplamlara ayrıca uygulanmaz.
    /// </summary>
    public const decimal Esik = 0.005m;

    /// <summary>Muhasebe borç/eksi alacak tutarını panelin pozitifinde bakiye haline çevirir.</summary>
    public static decimal Isaretle(PatronBakiyeYonu yon, decimal borcEksiAlacak) =>
        yon == PatronBakiyeYonu.Varlik ? borcEksiAlacak : -borcEksiAlacak;

    /// <summary>
    /// Anahtarlı panel ile ham kalemlerden istemci sözleşmesi. <paramref name="firmaKod"/> yalnız etikettir.
    /// </summary>
    public static PatronHesapPaneliDto Kur(
        PatronHesapKodlari.Panel panel,
        string firmaKod,
        PatronHesapPaneliHam ham,
        DateTime akisBaslangic,
        int akisAySayisi)
    {
        // Duplicate codes keep the first name seen, and lookups ignore case, so "120.A" and
        // "120.a" share one name.
        var adlar = ham.Adlar
            .GroupBy(a => a.Kod, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Ad, StringComparer.OrdinalIgnoreCase);

        // Bakiye is rounded before the threshold test, so 0.004 becomes 0.00 and the account is
        // dropped unless its last movement falls on or after akisBaslangic.
        var hesaplar = ham.Bakiyeler
            .Where(b => PatronHesapKodlari.PaneldeMi(panel, b.Kod))
            .Select(b => new PatronHesapDto
            {
                FirmaKod = firmaKod,
                Kod = b.Kod,
                Ad = adlar.GetValueOrDefault(b.Kod),
                GrupKod = PatronHesapKodlari.GrupKodu(b.Kod),
                Bakiye = Yuvarla(Isaretle(panel.Yon, b.BorcEksiAlacak)),
                SonHareketTarihi = b.SonTarih
            })
            // Eşik mutlak üzerinden; son hareketi akış penceresindeki hesaplar eşik altında da kalır.
            .Where(h =>
                   Math.Abs(h.Bakiye) >= Esik
                || (h.SonHareketTarihi is DateTime s && s >= akisBaslangic))
            .OrderByDescending(h => Math.Abs(h.Bakiye))
            .ThenBy(h => h.Kod, StringComparer.Ordinal)
            .ToList();

        // Group totals use the already rounded and filtered account balances, so hidden
        // sub-threshold accounts never count toward a group.
        var gruplar = hesaplar
            .GroupBy(h => h.GrupKod, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PatronHesapGrubuDto
            {
                Kod = g.Key,
                Ad = adlar.GetValueOrDefault(g.Key),
                // Net bakiye, panelin pozitifinde; eşik tekrar uygulanmaz.
                Bakiye = Yuvarla(g.Sum(h => h.Bakiye)),
                HesapSayisi = g.Count()
            })
            .OrderBy(g => g.Kod, StringComparer.Ordinal)
            .ToList();

        // Toplam sums the listed accounts only, so it can differ from the group totals by nothing
        // but rounding; both SonKayitTarihi and MuhasebeSonFisTarihi carry the same ledger date.
        return new PatronHesapPaneliDto
        {
            Anahtar = panel.Anahtar,
            Baslik = panel.Baslik,
            Yon = YonMetni(panel.Yon),
            Firma = firmaKod,
            Kaynak = "muhasebe",
            Onekler = panel.Onekler,
            Toplam = Yuvarla(hesaplar.Sum(h => h.Bakiye)),
            MuhasebeSonFisTarihi = ham.MuhasebeSonFisTarihi,
            SonKayitTarihi = ham.MuhasebeSonFisTarihi,
            Hesaplar = hesaplar,
            Gruplar = gruplar,
            Akis = Akis(panel.Yon, ham.Akis, akisBaslangic, akisAySayisi)
        };
    }

    /// <summary>
    /// Süre akışının panel karşılığı: panelin yönünde artıran bacak "Artış",
    /// ters bacak "Azalış". Boş aylar da satır verilir.
    /// </summary>
    public static IReadOnlyList<PatronAkisAyiDto> Akis(
        PatronBakiyeYonu yon, IReadOnlyList<PatronMuhasebeAkisi> ham, DateTime baslangic, int aySayisi)
    {
        // Several source rows for the same year and month are summed into one entry before the
        // months are walked.
        var haritalanmis = ham
            .GroupBy(a => (a.Yil, a.Ay))
            .ToDictionary(g => g.Key, g => (Borc: g.Sum(x => x.Borc), Alacak: g.Sum(x => x.Alacak)));

        var akis = new List<PatronAkisAyiDto>(aySayisi);
        for (int i = 0; i < aySayisi; i++)
        {
            // AddMonths keeps the day where possible, so baslangic should be the first of a month
            // for keys to line up; a month with no data yields (0, 0) from the default tuple.
            var tarih = baslangic.AddMonths(i);
            var (borc, alacak) = haritalanmis.GetValueOrDefault((tarih.Year, tarih.Month));
            // Varlık panelinde borç, borç panelinde alacak bacağı artıştır.
            var borcAgirlikli = yon == PatronBakiyeYonu.Varlik ? borc : alacak;
            // For a liability panel the legs swap: alacak 500 and borc 200 give Artis 500, Azalis
            // 200, Net 300.
            var digerBacak = yon == PatronBakiyeYonu.Varlik ? alacak : borc;
            akis.Add(new PatronAkisAyiDto
            {
                Ay = AyAnahtari(tarih),
                Artis = Yuvarla(borcAgirlikli),
                Azalis = Yuvarla(digerBacak),
                Net = Yuvarla(borcAgirlikli - digerBacak)
            });
        }
        // Always exactly aySayisi rows in ascending month order; zero or negative aySayisi yields
        // an empty list.
        return akis;
    }

    /// <summary>
    /// Hesap kartının hareket raporunu üretir: devir, dönemdeki satırlar ve kapanan
    /// bakiye. Bakiye eşiği hareketlerde uygulanmaz.
    /// </summary>
    public static PatronHesapHareketleriDto Hareketler(
        PatronHesapKodlari.Panel panel,
        string firmaKod,
        string hesapKod,
        string? hesapAd,
        DateTime baslangic,
        DateTime bitis,
        decimal devirBorcEksiAlacak,
        IReadOnlyList<PatronMuhasebeSatiri> satirlar,
        bool kirpildi)
    {
        // The running total stays in raw debit-minus-credit form and is signed per row, so the
        // sign flip never accumulates.
        var calisanBakiye = devirBorcEksiAlacak;
        var girisler = new List<PatronHesapHareketiDto>(satirlar.Count);
        foreach (var s in satirlar)
        {
            // Rows must arrive in posting order, since each row's Bakiye depends on every earlier
            // row.
            calisanBakiye += s.BorcEksiAlacak;
            girisler.Add(new PatronHesapHareketiDto
            {
                Tarih = s.Tarih,
                YevmiyeNo = s.YevmiyeNo,
                FisTuru = s.FisTuru,
                Aciklama = string.IsNullOrWhiteSpace(s.Aciklama) ? null : s.Aciklama.Trim(),
                BelgeNo = string.IsNullOrWhiteSpace(s.BelgeNo) ? null : s.BelgeNo.Trim(),
                Borc = Yuvarla(Math.Max(0m, s.BorcEksiAlacak)),
                Alacak = Yuvarla(Math.Max(0m, -s.BorcEksiAlacak)),
                Bakiye = Yuvarla(Isaretle(panel.Yon, calisanBakiye))
            });
        }

        // With no rows KapanisBakiyesi equals Devir.
        return new PatronHesapHareketleriDto
        {
            PanelAnahtar = panel.Anahtar,
            Firma = firmaKod,
            HesapKod = hesapKod,
            HesapAd = hesapAd,
            Yon = YonMetni(panel.Yon),
            Baslangic = baslangic.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Bitis = bitis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Devir = Yuvarla(Isaretle(panel.Yon, devirBorcEksiAlacak)),
            KapanisBakiyesi = Yuvarla(Isaretle(panel.Yon, calisanBakiye)),
            Satirlar = girisler,
            Kirpildi = kirpildi,
            Kaynak = "muhasebe"
        };
    }

    /// <summary>Panelin işaretli bakiyesinin ait olduğu tarafın sözel karşılığı.</summary>
    public static string YonMetni(PatronBakiyeYonu yon) => yon == PatronBakiyeYonu.Varlik ? "varlik" : "borc";

    /// <summary>
    /// Invariant culture keeps the key as digits like "2024-03", matching the keys built in Akis.
    /// </summary>
    public static string AyAnahtari(DateTime tarih) => tarih.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>Muhasebe parasal tutarı: iki ondalık, ortak yuvarlama.</summary>
    public static decimal Yuvarla(decimal deger) => Math.Round(deger, 2, MidpointRounding.AwayFromZero);
}
