using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Patron ekranları için firma bazlı yanıtları tek yanıtta birleştirir.
/// Konsolide değilken tek firma sonucu olduğu gibi döner; aksi halde
/// toplamlar, listeler ve firma hataları birleşik yanıtta toplanır.
/// </summary>
public static partial class PatronBirlestirme
{
    /// <summary>Birleşik çek-senet kalem listesinin sınırı; fazlası atılır ve
    /// KalemlerKirpildi işaretlenir.</summary>
    private const int CekSenetKalemSiniri = 1000;

    /// <summary>
    /// Yön bölümlerini (Verilen/Alınan) birleştirir. Kalemler vadeye, sonra
    /// tutara göre (büyükten küçüğe) sıralanıp sınırdan sonrası atılır;
    /// herhangi bir yön zaten kırpılmışsa ya da birleşik liste sınırı aşıyorsa
    /// KalemlerKirpildi işaretlenir.
    /// </summary>
    private static PatronCekSenetYonuDto Yon(List<PatronCekSenetYonuDto> yonler)
    {
        // Items are ordered by due date, then by larger amount. Trimming keeps the earliest items,
        // so a large item due late may be dropped.
        List<PatronCekSenetKalemiDto> kalemler = yonler.SelectMany(y => y.Kalemler)
            .OrderBy(k => k.Vade)
            .ThenByDescending(k => k.Tutar)
            .ToList();
        // The full merged list is counted before Take, so the flag is set when the combined list
        // exceeds the limit even if no single direction was trimmed. A direction already trimmed
        // upstream keeps the flag, because its dropped items cannot be recovered here.
        bool kirpildi = yonler.Any(y => y.KalemlerKirpildi) || kalemler.Count > CekSenetKalemSiniri;
        // Month buckets with the same Ay are merged into one bucket. Amounts are summed and then
        // rounded once, so a merged bucket can differ slightly from the sum of rounded per-company
        // values.
        return new PatronCekSenetYonuDto
        {
            Toplam = Y(yonler.Sum(y => y.Toplam)),
            Adet = yonler.Sum(y => y.Adet),
            Gecikmis = Topla(yonler.Select(y => y.Gecikmis)),
            EskiKapatilmamis = Topla(yonler.Select(y => y.EskiKapatilmamis)),
            Kovalar = AyBirlestir(yonler.Select(y => y.Kovalar), k => k.Ay, (ay, liste) => new PatronVadeKovasiDto
            {
                Ay = ay,
                Tutar = Y(liste.Sum(x => x.Tutar)),
                Adet = liste.Sum(x => x.Adet),
                CekTutar = Y(liste.Sum(x => x.CekTutar)),
                SenetTutar = Y(liste.Sum(x => x.SenetTutar)),
            }),
            Kalemler = kalemler.Take(CekSenetKalemSiniri).ToList(),
            KalemlerKirpildi = kirpildi,
        };
    }

    /// <summary>
    /// Kredi sözleşmelerini birleştirir; konsolide değilken tek firma sonucu
    /// olduğu gibi döner. Sözleşmeler sonraki vadeye, sonra kalan anaparaya göre
    /// sıralanır; takvimde aynı aylar, döviz toplamlarında aynı döviz cinsleri
    /// birleştirilir.
    /// </summary>
    public static PatronKrediSozlesmeleriDto Kredi(IReadOnlyList<PatronFirmaSonucu<PatronKrediSozlesmeleriDto>> sonuclar, string? secim, bool konsolide)
    {
        // The merge is built only from the results Degerler returns. Per-company errors are
        // collected separately from the full result list through Hatalar.
        List<PatronKrediSozlesmeleriDto> degerler = Degerler(sonuclar);
        // With one company and no consolidation, that company's DTO is returned unchanged, so its
        // own Firma, Konsolide and FirmaHatalari values stand rather than the selection and the
        // merged error list.
        if (!konsolide && degerler.Count == 1) return degerler[0];
        return new PatronKrediSozlesmeleriDto
        {
            Firma = secim,
            Konsolide = konsolide,
            KalanAnapara = Y(degerler.Sum(x => x.KalanAnapara)),
            AktifSozlesme = degerler.Sum(x => x.AktifSozlesme),
            Sozlesmeler = degerler.SelectMany(x => x.Sozlesmeler)
                .OrderBy(s => s.SonrakiVade ?? DateTime.MaxValue)
                .ThenByDescending(s => s.KalanAnapara)
                .ToList(),
            Takvim = AyBirlestir(degerler.Select(x => x.Takvim), t => t.Ay, (ay, liste) => new PatronTaksitAyiDto
            {
                Ay = ay,
                Planlanan = Y(liste.Sum(x => x.Planlanan)),
                Tahmini = Y(liste.Sum(x => x.Tahmini)),
                Adet = liste.Sum(x => x.Adet),
            }),
            KayitsizGecmisTaksit = Topla(degerler.Select(x => x.KayitsizGecmisTaksit)),
            PlaniEksikSozlesme = degerler.Sum(x => x.PlaniEksikSozlesme),
            HesabiTutmayanSozlesme = degerler.Sum(x => x.HesabiTutmayanSozlesme),
            VadesiBitmisAcikSozlesme = Topla(degerler.Select(x => x.VadesiBitmisAcikSozlesme)),
            GecikmisPencereGun = degerler.FirstOrDefault()?.GecikmisPencereGun ?? 0,
            DovizliToplamlar = degerler.SelectMany(x => x.DovizliToplamlar)
                .GroupBy(x => x.DovizCinsi)
                .OrderBy(g => g.Key)
                .Select(g => new PatronKrediDovizToplamiDto
                {
                    DovizCinsi = g.Key,
                    Kalan = Y(g.Sum(x => x.Kalan)),
                    Adet = g.Sum(x => x.Adet),
                    KayitsizGecmisTaksit = Topla(g.Select(x => x.KayitsizGecmisTaksit)),
                    VadesiBitmisAcikSozlesme = Topla(g.Select(x => x.VadesiBitmisAcikSozlesme)),
                })
                .ToList(),
            FirmaHatalari = Hatalar(sonuclar),
        };
    }

    /// <summary>
    /// Cari için aynı kural; en büyük borçlu ve alacaklı listeleri birleşik
    /// listede bakiyeye göre yeniden sıralanıp kırpılır. Grup içi elenen
    /// kalemler, ortaklar, bekleyen irsaliyeler ve dövizli bakiyeler de
    /// firmalarınkilerden birleştirilir.
    /// </summary>
    public static PatronCariDto Cari(IReadOnlyList<PatronFirmaSonucu<PatronCariDto>> sonuclar, string? secim, bool konsolide, int enBuyukSayisi)
    {
        // With several companies, the top debtor and creditor lists are re-sorted by balance
        // across companies and cut back to enBuyukSayisi. For example, two companies each sending
        // five items with a limit of five yield the five largest of the ten. The merged list can
        // only come from what each company already sent, so an item a company trimmed away cannot
        // reach the top here.
        List<PatronCariDto> degerler = Degerler(sonuclar);
        if (!konsolide && degerler.Count == 1) return degerler[0];
        return new PatronCariDto
        {
            Firma = secim,
            Konsolide = konsolide,
            Alacagimiz = Y(degerler.Sum(x => x.Alacagimiz)),
            BorcluSayisi = degerler.Sum(x => x.BorcluSayisi),
            Borcumuz = Y(degerler.Sum(x => x.Borcumuz)),
            AlacakliSayisi = degerler.Sum(x => x.AlacakliSayisi),
            EnBuyukBorclular = degerler.SelectMany(x => x.EnBuyukBorclular)
                .OrderByDescending(c => c.Bakiye).Take(enBuyukSayisi).ToList(),
            EnBuyukAlacaklilar = degerler.SelectMany(x => x.EnBuyukAlacaklilar)
                .OrderByDescending(c => c.Bakiye).Take(enBuyukSayisi).ToList(),
            FirmaHatalari = Hatalar(sonuclar),
            GrupIciElenen = PatronGrupIci.Birlestir(sonuclar, x => x.GrupIciElenen, PatronGrupIci.CariFarkNotu),
            Ortaklar = Ortaklar(degerler),
            BekleyenIrsaliye = PatronCariHesabi.BekleyenIrsaliyeBirlestir(degerler.Select(x => x.BekleyenIrsaliye)),
            Dovizli = PatronCariHesabi.DovizliBirlestir(degerler.Select(x => x.Dovizli)),
        };
    }
}
