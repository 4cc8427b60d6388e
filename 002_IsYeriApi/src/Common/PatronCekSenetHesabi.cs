using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Çekirdeğin ham çek/senet satırı; hesap SQL'de değil <see cref="PatronCekSenetHesabi"/> içinde yapılır.
/// </summary>
public sealed record PatronCekSenetHam(
    int Tip, int Konum, decimal Tutar, decimal Odenen, DateTime Vade,
    string BelgeNo, string Borclu,
    int SahipCins, string SahipKod, string SahipAd,
    int NeredeCins, string NeredeKod, string NeredeAd,
    string? Guid = null,
    string? MerkezKod = null, string? MerkezAd = null);

/// <summary>
/// Patron Çek/Senet analiz çekirdeği.
///
///   - Müşteri evrakı  : Tip 0 (çek) / 1 (senet).
///   - Firma evrakı    : Tip 2 (çek) / 3 (senet).
///   - Tahsil konumları: 0 · 2 · 3 · 9.
///   - Sorunlu         : 6 · 7 · 8.
///   - Ödemede kapalı  : 4 · 10 — sepete girmez.
///   - Ciro riski      : müşteri evrakı, Konum=1, vadesi bugün veya sonra.
///   - Sepet pencereGun gün geriye kadar alınır; daha eskisi "eski kapatılmamış" sayılır.
///
/// Tüm vade/bugün kıyasları takvim günü üzerindendir.
/// </summary>
public static class PatronCekSenetHesabi
{
    // Sepet kalem tavanı; aşılırsa liste kırpılır ve bayrak konur.
    public const int KalemSiniri = 1000;

    private const int CiroKonumu = 1;

    private static readonly HashSet<int> TahsilKonumlari = new() { 0, 2, 3, 9 };
    private static readonly HashSet<int> SorunluKonumlar = new() { 6, 7, 8 };
    private static readonly HashSet<int> OdemedeKapaliKonumlar = new() { 4, 10 };

    public static bool MusteriEvraki(int tip) => tip is 0 or 1;
    public static bool FirmaEvraki(int tip) => tip is 2 or 3;

    /// <summary>Bakiye = Tutar − Odenen, asla negatif değil.</summary>
    public static decimal Kalan(decimal tutar, decimal odenen) =>
        Math.Max(0m, tutar - Math.Max(0m, odenen));

    /// <summary>
    /// Bir firma için çek/senet sepetini kurar. elenenGuidler verilirse bu Guid'li (TRIM'li)
    /// satırlar sepetten çıkarılır; çıkarılanların toplamları grup-içi elenen kalemler
    /// olarak ayrıca döner.
    /// </summary>
    public static PatronCekSenetDto Kur(
        string firmaKod,
        IReadOnlyList<PatronCekSenetHam> satirlar,
        DateTime bugun,
        int pencereGun,
        int takvimAySayisi,
        IReadOnlySet<string>? elenenGuidler = null)
    {
        if (elenenGuidler != null)
        {
            // Grouped-out rows are split off first, and both subsets go through the same
            // calculation. So each elenenGuidler-free total plus its intra-group counterpart
            // equals what the unsplit input would give. Guids are trimmed before lookup, and rows
            // with no Guid always stay in the basket.
            var ham = PatronCekSenetHesabi.Kur(
                firmaKod,
                satirlar.Where(s => string.IsNullOrWhiteSpace(s.Guid) || !elenenGuidler.Contains(s.Guid!.Trim())).ToList(),
                bugun, pencereGun, takvimAySayisi);
            var eleneni = PatronCekSenetHesabi.Kur(
                firmaKod,
                satirlar.Where(s => !string.IsNullOrWhiteSpace(s.Guid) && elenenGuidler.Contains(s.Guid!.Trim())).ToList(),
                bugun, pencereGun, takvimAySayisi);

            // Only the totals of the removed rows are reported; their item lists and month buckets
            // are thrown away.
            ham.GrupIciElenen = new PatronGrupIciDto
            {
                Kalemler = new[]
                {
                    PatronGrupIci.Kalem("tahsil", "Tahsil edilecek (grup içi)", eleneni.Tahsil.Toplam, eleneni.Tahsil.Adet),
                    PatronGrupIci.Kalem("odeme", "Ödenecek (grup içi)", eleneni.Odeme.Toplam, eleneni.Odeme.Adet),
                    PatronGrupIci.Kalem("sorunlu", "Karşılıksız / icrada (grup içi)", eleneni.Sorunlu.Tutar, eleneni.Sorunlu.Adet),
                    PatronGrupIci.Kalem("ciro_riski", "Ciro riski (grup içi)", eleneni.CiroRiski.Tutar, eleneni.CiroRiski.Adet),
                    PatronGrupIci.Kalem("eski", "Eski kapatılmamış (grup içi)", eleneni.Tahsil.EskiKapatilmamis.Tutar + eleneni.Odeme.EskiKapatilmamis.Tutar,
                        eleneni.Tahsil.EskiKapatilmamis.Adet + eleneni.Odeme.EskiKapatilmamis.Adet),
                },
            };
            // GecikmisPencereGun comes from the recursive call, which received the same
            // pencereGun.
            return ham;
        }

        var bugunTarih = bugun.Date;
        // A negative window is treated as zero, so the window then starts today. Example: with
        // today 2024-03-10 and pencereGun 30, anything due before 2024-02-09 counts as old
        // unsettled.
        var pencereBaslangici = bugunTarih.AddDays(-Math.Max(0, pencereGun));

        var tahsilSatirlari = new List<PatronCekSenetHam>();
        var odemeSatirlari = new List<PatronCekSenetHam>();
        var sorunlu = new PatronTutarAdetDto();
        var ciroRiski = new PatronTutarAdetDto();

        foreach (var s in satirlar)
        {
            if (MusteriEvraki(s.Tip))
            {
                // Collectable positions are routed first, so the remaining checks only see
                // customer papers outside 0/2/3/9.
                if (TahsilKonumlari.Contains(s.Konum))
                    tahsilSatirlari.Add(s);
                else if (SorunluKonumlar.Contains(s.Konum))
                    Ekle(sorunlu, Kalan(s.Tutar, s.Odenen));
                else if (s.Konum == CiroKonumu)
                {
                    // A paper endorsed onward still carries risk only until its due day. Past-due
                    // endorsed papers are dropped from the figures entirely.
                    if (s.Vade.Date >= bugunTarih)
                        Ekle(ciroRiski, Kalan(s.Tutar, s.Odenen));
                }
                // Diğer konumlar sepete girmez.
            }
            else if (FirmaEvraki(s.Tip) && !OdemedeKapaliKonumlar.Contains(s.Konum))
            {
                // Company papers in any position other than 4 or 10 are payables. This includes
                // problem positions, which count only for customer papers.
                odemeSatirlari.Add(s);
            }
        }

        return new PatronCekSenetDto
        {
            Firma = firmaKod,
            Tahsil = Yon(firmaKod, tahsilSatirlari, bugunTarih, pencereBaslangici, takvimAySayisi, odemeYonu: false),
            Odeme = Yon(firmaKod, odemeSatirlari, bugunTarih, pencereBaslangici, takvimAySayisi, odemeYonu: true),
            Sorunlu = Yuvarlanmis(sorunlu),
            CiroRiski = Yuvarlanmis(ciroRiski),
            GecikmisPencereGun = pencereGun,
        };
    }

    /// <summary>
    /// Bir yön (Tahsil ya da Odeme) için: pencere ÖNCESİ = eski kapatılmamış, pencere İÇİ =
    /// "Geçmiş" + aylık kovalar + liste, takvim ufkundan SONRA = "sonra". Tahsil yönünde cari
    /// taraf sahip, hesap tarafı nerede; Ödeme yönünde tersi.
    /// </summary>
    private static PatronCekSenetYonuDto Yon(
        string firmaKod,
        List<PatronCekSenetHam> satirlar,
        DateTime bugun,
        DateTime pencereBaslangici,
        int takvimAySayisi,
        bool odemeYonu)
    {
        var eskiKapatilmamis = new PatronTutarAdetDto();
        var gecikmis = new PatronTutarAdetDto();
        var kovalar = BosKovalar(bugun, takvimAySayisi);
        var kalemler = new List<PatronCekSenetKalemiDto>();
        // The horizon is the first day of the month takvimAySayisi months after the current month.
        // Example: today 2024-03-10 with 3 months gives 2024-06-01, so June dues land in "sonra".
        // The bucket dictionary always holds at least one month, but the horizon is not clamped:
        // with zero months the current month's dues fall into "sonra".
        var ufukSiniri = new DateTime(bugun.Year, bugun.Month, 1).AddMonths(takvimAySayisi);

        foreach (var s in satirlar)
        {
            // Tam ödenmiş evrak atlanır.
            var kalan = Kalan(s.Tutar, s.Odenen);
            // Ekle also ignores zero, but this skip additionally keeps settled papers out of the
            // buckets and the list.
            if (kalan <= 0m) continue;

            var vade = s.Vade.Date;

            // Old items are counted only in EskiKapatilmamis. They appear in no bucket and no
            // list, and are not in Toplam or Adet.
            if (vade < pencereBaslangici)
            {
                Ekle(eskiKapatilmamis, kalan);
                continue;
            }

            // Vade bugünden küçükse gecikmiştir; vadesi bugün olan evrak henüz gecikmiş sayılmaz.
            string anahtar;
            var gecikmisBayragi = vade < bugun;
            if (gecikmisBayragi)
            {
                Ekle(gecikmis, kalan);
                anahtar = "gecmis";
            }
            else if (vade >= ufukSiniri)
            {
                // Dues beyond the horizon are still listed and included in Toplam.
                anahtar = "sonra";
            }
            else
            {
                // This key must match one produced by BosKovalar for the same today. Otherwise the
                // indexer below throws KeyNotFoundException.
                anahtar = PatronHesapHesabi.AyAnahtari(vade);
            }

            var koval = kovalar[anahtar];
            koval.Tutar += kalan;
            koval.Adet++;
            // Only Tip 0 and 2 are cheques; every other Tip in this direction goes to the note
            // amount.
            if (s.Tip == 0 || s.Tip == 2) koval.CekTutar += kalan; else koval.SenetTutar += kalan;

            // Cari ve hesap tarafı: Tahsil yönünde cari = sahip, hesap = nerede;
            // Ödeme yönünde cari = nerede, hesap = sahip.
            int karsiCins, sahipKarsiCins;
            string? karsiKod, karsiAd, sahipKarsiKod, sahipKarsiAd;
            if (!odemeYonu)
            {
                karsiCins = s.SahipCins; karsiKod = s.SahipKod; karsiAd = s.SahipAd;
                sahipKarsiCins = s.NeredeCins; sahipKarsiKod = s.NeredeKod; sahipKarsiAd = s.NeredeAd;
            }
            else
            {
                karsiCins = s.NeredeCins; karsiKod = s.NeredeKod; karsiAd = s.NeredeAd;
                sahipKarsiCins = s.SahipCins; sahipKarsiKod = s.SahipKod; sahipKarsiAd = s.SahipAd;
            }

            kalemler.Add(new PatronCekSenetKalemiDto
            {
                FirmaKod = firmaKod,
                Tur = s.Tip == 0 || s.Tip == 2 ? "cek" : "senet",
                Konum = s.Konum,
                BelgeNo = Bosa(s.BelgeNo),
                Borclu = Bosa(s.Borclu),
                CariKod = karsiCins == 0 ? Bosa(karsiKod) : null,
                CariAd = karsiCins == 0 ? Bosa(karsiAd) : null,
                HesapKod = sahipKarsiCins is 2 or 4 ? Bosa(sahipKarsiKod) : null,
                HesapAd = sahipKarsiCins is 2 or 4 ? Bosa(sahipKarsiAd) : null,
                Vade = vade,
                // Liste toplamı = bölüm toplamı olsun (bakiyeden türüyor, yuvarlanış).
                Tutar = PatronHesapHesabi.Yuvarla(kalan),
                Gecikmis = gecikmisBayragi,
                MerkezKod = Bosa(s.MerkezKod),
                MerkezAd = Bosa(s.MerkezAd),
            });
        }

        // The list is sorted by due date, larger amounts first within a day, before capping, so a
        // truncated list keeps the earliest dues.
        var pencereIciKalemler = kalemler
            .OrderBy(k => k.Vade)
            .ThenByDescending(k => k.Tutar)
            .ToList();

        // Kova/bölüm tutarları da aynı küsürsüzlük kuralından geçer (toplam tutarlılığı).
        foreach (var koval in kovalar.Values)
        {
            koval.Tutar = PatronHesapHesabi.Yuvarla(koval.Tutar);
            koval.CekTutar = PatronHesapHesabi.Yuvarla(koval.CekTutar);
            koval.SenetTutar = PatronHesapHesabi.Yuvarla(koval.SenetTutar);
        }

        return new PatronCekSenetYonuDto
        {
            Toplam = PatronHesapHesabi.Yuvarla(pencereIciKalemler.Sum(k => k.Tutar)),
            Adet = pencereIciKalemler.Count,
            Gecikmis = Yuvarlanmis(gecikmis),
            EskiKapatilmamis = Yuvarlanmis(eskiKapatilmamis),
            Kovalar = kovalar.Values.ToList(),
            // Liste tavanı: kırpılırsa bayrak kırpma anını söyler.
            Kalemler = pencereIciKalemler.Count > KalemSiniri
                ? pencereIciKalemler.Take(KalemSiniri).ToList()
                : pencereIciKalemler,
            KalemlerKirpildi = pencereIciKalemler.Count > KalemSiniri,
        };
    }

    /// <summary>Pencere içi kovalar — "Geçmiş" + bugünün ayından itibaren her takvim ayı
    /// (en az bir) + "Sonra". Boş kovalar da döner.</summary>
    internal static Dictionary<string, PatronVadeKovasiDto> BosKovalar(DateTime bugun, int takvimAySayisi)
    {
        var donus = new Dictionary<string, PatronVadeKovasiDto>(StringComparer.Ordinal)
        {
            ["gecmis"] = new() { Ay = "gecmis" },
        };
        var ilkAy = new DateTime(bugun.Year, bugun.Month, 1);
        // At least one month bucket is created, even when takvimAySayisi is zero or negative.
        for (var i = 0; i < Math.Max(1, takvimAySayisi); i++)
        {
            var anahtar = PatronHesapHesabi.AyAnahtari(ilkAy.AddMonths(i));
            donus[anahtar] = new PatronVadeKovasiDto { Ay = anahtar };
        }
        // Insertion order puts "gecmis" first and "sonra" last, and Kovalar is returned in this
        // order.
        donus["sonra"] = new PatronVadeKovasiDto { Ay = "sonra" };
        return donus;
    }

    private static void Ekle(PatronTutarAdetDto hedef, decimal tutar)
    {
        // Zero or negative amounts neither add to the total nor raise the count.
        if (tutar <= 0m) return;
        hedef.Tutar += tutar;
        hedef.Adet++;
    }

    private static PatronTutarAdetDto Yuvarlanmis(PatronTutarAdetDto t) =>
        new() { Tutar = PatronHesapHesabi.Yuvarla(t.Tutar), Adet = t.Adet };

    private static string? Bosa(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
