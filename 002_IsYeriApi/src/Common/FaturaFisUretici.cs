using System.Globalization;

namespace IsYeriApi.Common;

/// <summary>
/// Elektronik fatura taslağının (CHA + STF) muhasebe fişini üretir: cari borcu, KDV alacakları, satış
/// alacakları ve kuruş tamponu, kendi evrak numaralandırmamızla.
///
/// Bu sınıf veri erişimi yapmaz, saf meblağ/hesap/kalem üretimi yapar — test edilebilir parçası odur. Hangi
/// bacağın üretileceğinin (güvenlik koşulları) belirlenmesi API tarafındadır.
/// </summary>
public static class FaturaFisUretici
{
    /// <summary>
    /// Kuruş tamponu hesapları: cari borcu kalemlerden büyükse fark 679.01.0003'e alacak, küçükse
    /// 770.10.0003'e borç yazılır. Fark <see cref="TamponUstSiniri"/> üzerindeyse üretim reddedilir.
    /// </summary>
    public const string TamponAlacakHesabi = "679.01.0003";
    public const string TamponBorcHesabi = "770.10.0003";
    public const decimal TamponUstSiniri = 0.05m;

    /// <summary>Cha'nın aratoplam/kdv/meblağı ile stok satırlarının toplamı arasındaki en fazla tolerans.
    /// Daha büyük farkta fiş üretilmez; kullanıcı önce başlığı düzeltir.</summary>
    private const decimal BaslikToleransi = 0.05m;

    /// <summary>
    /// Fişi üretilebilen KDV tevkifat türleri; başka türlü tevkifat satırı olan fatura reddedilir.
    /// </summary>
    private static readonly IReadOnlySet<int> DestekliTevkifatTurleri = new HashSet<int> { 9, 10 };

    public static FisUretimi Uret(
        FisBacagi bacak,
        IReadOnlyList<FisStokSatiri> satirlar,
        IReadOnlyDictionary<int, string> kdvHesaplari,
        IReadOnlyDictionary<(int VergiPntr, int TevkifatTuru), FisTevkifatHesabi>? tevkifatHesaplari = null)
    {
        // Evrak seri-sıra is used as the prefix of every rejection message, so each reason names
        // its invoice.
        var no = $"{bacak.EvrakSeri}-{bacak.EvrakSira}";

        // ---- evrak türü koşulları: sadece stok satışı, sade hali olan fatura
        if (bacak.EvrakTip != 63 || bacak.Cinsi != 6)
            return FisUretimi.Uretilemedi($"{no}: stok satış faturası değil (evrak tipi {bacak.EvrakTip}, cinsi {bacak.Cinsi}).");
        // Returns, non-customer accounts, foreign currency and ÖTV/ÖİV invoices are all rejected.
        // None of them fits the single debit/credit layout built below.
        if (bacak.NormalIade != 0)
            return FisUretimi.Uretilemedi(no + ": iade faturası — fişi Mikro'da yenileyin.");
        if (bacak.CariCins != 0)
            return FisUretimi.Uretilemedi(no + ": cari dışı hesaba (kasa/banka) kesilmiş — fişi Mikro'da yenileyin.");
        if (bacak.DovizCinsi != 0)
            return FisUretimi.Uretilemedi(no + ": dövizli fatura — fişi Mikro'da yenileyin.");
        if (bacak.OtvOivTutari != 0)
            return FisUretimi.Uretilemedi(no + ": ÖTV/ÖİV'li fatura — fişi Mikro'da yenileyin.");
        if (satirlar.Count == 0)
            return FisUretimi.Uretilemedi(no + ": stok satırı yok.");

        // ---- cari hesap: MUH_KODU öncelikli; yoksa cari kodun kendisi hesap kodu olarak kullanılır.
        var cariMuhKod = string.IsNullOrWhiteSpace(bacak.CariMuhKod) ? bacak.CariKod?.Trim() : bacak.CariMuhKod.Trim();
        // A blank MUH_KODU falls back to the trimmed customer code. The invoice is rejected only
        // when both are blank.
        if (string.IsNullOrWhiteSpace(cariMuhKod))
            return FisUretimi.Uretilemedi(no + ": carinin muhasebe kodu yok.");

        // ---- tevkifat: desteklenen türler (9/10), KDV'li ve hesapları tanımlı satırlar kabul edilir.
        var tevSatirlari = satirlar.Where(s => s.TevkifatTuru != 0).ToList();
        // This check is entered when either the lines or the header carry withholding. A header
        // total with no withholding lines still has to match the zero line sum below.
        if (tevSatirlari.Count > 0 || bacak.TevkifatToplam != 0)
        {
            if (bacak.TevkifatSifirlandi || tevSatirlari.Any(s => s.TevkifatSifirlandi))
                return FisUretimi.Uretilemedi(no + ": tevkifatı sıfırlanmış işaretli fatura — fişi Mikro'da yenileyin.");

            decimal tevToplam = 0;
            foreach (var s in tevSatirlari)
            {
                // The type must be in the supported set and have a resolvable rate. The rate found
                // here is read again later with .Value, which relies on this check having passed.
                if (!DestekliTevkifatTurleri.Contains(s.TevkifatTuru) || TevkifatOrani.Coz(s.TevkifatTuru) is not { } oran)
                    return FisUretimi.Uretilemedi($"{no}: '{s.StokKod}' satırında KDV tevkifat türü {s.TevkifatTuru} — satış faturasında bu türün fişi ölçülmedi, fişi Mikro'da yenileyin.");
                if (s.Vergi == 0)
                    return FisUretimi.Uretilemedi(no + ": '" + s.StokKod + "' satırı tevkifatlı ama KDV'siz — fişi Mikro'da yenileyin.");
                // Both the withholding VAT account and the withholding sales account must be
                // present. The grouping loops index this dictionary without a lookup guard.
                if (tevkifatHesaplari is null || !tevkifatHesaplari.TryGetValue((s.VergiPntr, s.TevkifatTuru), out var th)
                    || string.IsNullOrWhiteSpace(th.KdvHesabi) || string.IsNullOrWhiteSpace(th.SatisHesabi))
                    return FisUretimi.Uretilemedi(
                        $"{no}: KDV işaretçisi {s.VergiPntr}, tevkifat türü {s.TevkifatTuru} için tevkifat "
                        + "KDV/satış hesabı tanımsız (VERGI_MUHASEBE_KODLARI) — fişi Mikro'da yenileyin.");

                // Withheld amount per line is VAT × rate. For example, VAT 200 at rate 0.5 gives
                // 100.
                tevToplam += s.Vergi * oran;
            }

            // Tevkifat, kaynak satırların toplamından türüyor olmalı — değilse kaynak veri güvenilmez.
            if (Math.Abs(bacak.TevkifatToplam - tevToplam) > BaslikToleransi)
                return FisUretimi.Uretilemedi(
                    $"{no}: tevkifat tutarı tutmuyor (başlık {Tl(bacak.TevkifatToplam)}, satırlardan {Tl(tevToplam)}) — önce başlığı düzeltin.");
        }

        // ---- satır koşulları: sade stok satırı, KDV işaretçisinin hesabı belli
        foreach (var s in satirlar)
        {
            if (s.Masraf != 0 || s.OtvOivTutari != 0 || s.Cins != 0 || s.NormalIade != 0
                || s.HarDovizCinsi != 0 || s.Vergisiz)
                return FisUretimi.Uretilemedi(no + ": '" + s.StokKod + "' satırı sade değil (masraf/ÖTV/iade/döviz/vergisiz) — fişi Mikro'da yenileyin.");
            // Withholding lines take their sales account from the withholding mapping, so the
            // stock's own sales and VAT accounts are only required for lines without withholding.
            if (s.TevkifatTuru == 0)
            {
                // tevkifatlı satırlar düz stok hesabına değil tevkifat satış hesabına gider; orası yukarıda kontrol edildi
                if (string.IsNullOrWhiteSpace(s.SatisHesabi))
                    return FisUretimi.Uretilemedi(no + ": '" + s.StokKod + "' stokunun satış muhasebe hesabı tanımsız.");
                if (s.Vergi != 0 && !kdvHesaplari.ContainsKey(s.VergiPntr))
                    return FisUretimi.Uretilemedi($"{no}: KDV işaretçisi {s.VergiPntr} için hesaplanan KDV hesabı tanımsız.");
            }
        }

        // ---- başlık doğrulaması: cha tutarları stok satırlarının toplamıyla tutmalı
        var satRaportoplam = satirlar.Sum(s => s.Tutar);
        var satRaportoplamKdv = satirlar.Sum(s => s.Vergi);
        var satRaportoplamNeta = satirlar.Sum(s => s.Tutar - s.Iskonto);
        // Expected header total = net of discount + VAT − withholding. For example, 1000 + 200 −
        // 100 = 1100.
        var satRaportoplamMeblag = satRaportoplamNeta + satRaportoplamKdv - bacak.TevkifatToplam;
        // Each of the three header figures may differ from the line sums by at most 0.05.
        if (Math.Abs(bacak.Aratoplam - satRaportoplam) > BaslikToleransi
            || Math.Abs(bacak.KdvToplam - satRaportoplamKdv) > BaslikToleransi
            || Math.Abs(bacak.Meblag - satRaportoplamMeblag) > BaslikToleransi)
            return FisUretimi.Uretilemedi(
                $"{no}: cha başlığı stok satırlarıyla tutmuyor (başlık {Tl(bacak.Meblag)}, satırlar {Tl(satRaportoplamMeblag)}) — önce başlığı düzeltin.");

        // ---- kaynak satırları: tutar ve KDV'si olan stok satırları, kaynak seri/sıra/satır sırasında
        var kalemler = satirlar
            .Where(s => s.Tutar - s.Iskonto != 0 || s.Vergi != 0)
            .OrderBy(s => s.KaynakSeri ?? "", StringComparer.Ordinal)
            .ThenBy(s => s.KaynakSira)
            .ThenBy(s => s.SatirNo)
            .ToList();
        // Lines with zero net amount and zero VAT are dropped. If every line is dropped, the
        // invoice is rejected instead of producing a voucher with only a debit.
        if (kalemler.Count == 0)
            return FisUretimi.Uretilemedi(no + ": tutarlı stok satırı yok.");

        // ---- üretim: cari borç → KDV gruplarının alacağı → satış grupları alacağı → kuruş tamponu
        var satirlars = new List<FisSatiri>();
        // The debit is the rounded header total, not the line sum. Any gap between the two ends up
        // in the buffer line.
        var borc = Yuvarla(bacak.Meblag);
        var sorumlulukMerkezi = bacak.SorumlulukMerkezi?.Trim() ?? "";
        var projeKodu = bacak.ProjeKodu?.Trim() ?? "";
        satirlars.Add(new FisSatiri(0, FisSatirTuru.Cari, cariMuhKod, borc, 0, 0, 0, 0, 0, sorumlulukMerkezi, projeKodu, ""));

        // Running total of every credit written. The buffer is computed from the debit minus this
        // total.
        decimal berabere = 0;

        // tevkifatsız KDV satırları: KDV işaretçisine göre gruplanır
        foreach (var g in kalemler.Where(s => s.Vergi != 0 && s.TevkifatTuru == 0).GroupBy(s => s.VergiPntr).OrderBy(g => g.Key))
        {
            var meblag = Yuvarla(g.Sum(s => s.Vergi));
            var brut = g.Sum(s => s.Tutar - s.Iskonto);
            satirlars.Add(new FisSatiri(0, FisSatirTuru.Kdv, kdvHesaplari[g.Key], -meblag, 0, 0, 0, 0, brut, sorumlulukMerkezi, projeKodu, ""));
            berabere += meblag;
        }

        // tevkifatlı KDV satırları: işaretçi ve türle gruplanır; alacak, KDV'den tevkif edilen kısım düşülerek yazılır.
        foreach (var g in kalemler.Where(s => s.TevkifatTuru != 0).GroupBy(s => (s.VergiPntr, s.TevkifatTuru)).OrderBy(g => g.Key.VergiPntr).ThenBy(g => g.Key.TevkifatTuru))
        {
            // türün oranı yukarıdaki kontrolde çözüldü
            var oran = TevkifatOrani.Coz(g.Key.TevkifatTuru).Value;
            // The credit is the VAT left after withholding. For example, VAT 200 at rate 0.5 gives
            // a credit of 100.
            var kdvAlacak = Yuvarla(g.Sum(s => s.Vergi - s.Vergi * oran));
            var brut = g.Sum(s => s.Tutar - s.Iskonto);
            // The key is guaranteed present by the earlier withholding check.
            satirlars.Add(new FisSatiri(0, FisSatirTuru.Kdv, tevkifatHesaplari[g.Key].KdvHesabi.Trim(), -kdvAlacak, 0, 0, 0, 0, brut, sorumlulukMerkezi, projeKodu, ""));
            berabere += kdvAlacak;
        }

        // satış grupları: hesap + sorumluluk merkezi + proje kodu
        foreach (var g in kalemler
            .Select((s, i) => (s, i))
            .GroupBy(x => (x.s.TevkifatTuru != 0 ? tevkifatHesaplari[(x.s.VergiPntr, x.s.TevkifatTuru)].SatisHesabi.Trim() : x.s.SatisHesabi.Trim(), x.s.StokSorumlulukMerkezi?.Trim() ?? "", x.s.ProjeKodu?.Trim() ?? ""))
            .Select(g => (hesap: g.Key.Item1, sorumlulukMrk: g.Key.Item2, projeKodu: g.Key.Item3, ilk: g.Min(x => x.i), satirlar: g.Select(x => x.s).ToList()))
            .OrderBy(g => g.ilk))
        {
            var meblag = Yuvarla(g.satirlar.Sum(s => s.Tutar - s.Iskonto));
            var miktar = g.satirlar.Sum(s => s.Miktar);
            // ikinci ve üçüncü birim miktarları birim katsayısıyla çevrilir
            var miktar2 = g.satirlar.Sum(s => BirimeCevir(s.Miktar, s.Katsayi2));
            var miktar3 = g.satirlar.Sum(s => BirimeCevir(s.Miktar, s.Katsayi3));
            var miktarUstBirim = g.satirlar.Sum(s => s.Miktar2);
            // Amounts and quantities are written negative because sales lines are credits.
            satirlars.Add(new FisSatiri(0, FisSatirTuru.Satis, g.hesap, -meblag, -miktar, -miktar2, -miktar3, -miktarUstBirim, 0, g.sorumlulukMrk, g.projeKodu, ""));
            berabere += meblag;
        }

        // kuruş tamponu: yuvarlamanın beraberliğe yetmediği fark. Tampon sınır üstündeyse bir şeyler ters
        // gitmiş demektir.
        var tampon = Yuvarla(borc - berabere);
        // A gap above 0.05 is treated as a data mismatch, not rounding, and the whole voucher is
        // refused.
        if (Math.Abs(tampon) > TamponUstSiniri)
            return FisUretimi.Uretilemedi(no + ": fiş kalemleri cariyle " + Tl(tampon) + " farklı — kuruş tamponuna sığmıyor, fişi Mikro'da yenileyin.");
        // A positive gap is credited to 679.01.0003. A negative one is debited to 770.10.0003
        // through -tampon. A zero gap adds no line.
        if (tampon > 0)
            satirlars.Add(new FisSatiri(0, FisSatirTuru.Tampon, TamponAlacakHesabi, -tampon, 0, 0, 0, 0, 0, sorumlulukMerkezi, projeKodu, ""));
        else if (tampon < 0)
            satirlars.Add(new FisSatiri(0, FisSatirTuru.Tampon, TamponBorcHesabi, -tampon, 0, 0, 0, 0, 0, sorumlulukMerkezi, projeKodu, ""));

        var acklama = new FisAciklamasi(bacak);
        // Row numbers are assigned only after all lines exist, so they run 0..n-1 in the order the
        // lines were added.
        var hazirlanan = satirlars
            .Select((s, i) => s with { SatirNo = i, Aciklama = acklama.Satir(s) })
            .ToList();

        return new FisUretimi(hazirlanan, null);
    }

    /// <summary>
    /// A negative factor divides and a positive one multiplies. For example, 10 with -4 gives 2.5,
    /// and 10 with 3 gives 30. A zero factor leaves the quantity unchanged.
    /// </summary>
    public static decimal BirimeCevir(decimal miktar, decimal katsayi) =>
        katsayi < 0 ? miktar / -katsayi : katsayi > 0 ? miktar * katsayi : miktar;

    /// <summary>Fiş meblağlarındaki yuvarlama: önce 4, sonra 2 basamak.</summary>
    public static decimal Yuvarla(decimal d) =>
        Math.Round(Math.Round(d, 4, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);

    private static string Tl(decimal d) => d.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " ₺";
}

/// <summary>Fiş satırı açıklaması — <see cref="FaturaFisUretici"/> içinden okunur.</summary>
internal sealed class FisAciklamasi
{
    private FisBacagi _bacak;
    // Açıklamanın en fazla uzunluğu; aşan kısım kesilir.
    private const int EnFazla = 127;

    private readonly string _belge;
    private readonly string _ad;

    public FisAciklamasi(FisBacagi b)
    {
        _bacak = b;
        // Elektronik belge gönderilmişse belge numarası, yoksa evrak seri-sıra kullanılır.
        _belge = b.EBelgeGonderildi && !string.IsNullOrWhiteSpace(b.BelgeNo) ? b.BelgeNo.Trim() : $"{b.EvrakSeri}-{b.EvrakSira}";
        _ad = Ad(b);
    }

    // Ünvan iki alanda gelir. İkinci alan boşsa yalnız birincisi; vergi numarası 11 haneli (şahıs) ise
    // ikinci alan öne, değilse arkaya yazılır.
    private static string Ad(FisBacagi b)
    {
        var u1 = b.CariUnvan1 ?? "";
        var u2 = b.CariUnvan2 ?? "";
        // A blank second title leaves the first one untrimmed and on its own.
        if (u2.Trim().Length == 0) return u1;
        // An 11-character tax number puts the second title first.
        var cede = b.CariVergiNo?.Trim().Length == 11;
        return cede ? u2 + " " + u1 : u1 + " " + u2;
    }

    public string Satir(FisSatiri s)
    {
        // Kalıp: "Sat.fat : <belge>/<tarih>/" ardından KDV satırında "<ad>/", diğerlerinde "/<ad>".
        var ortak = $"Sat.fat : {_belge}/{_bacak.Tarih:dd.MM.yyyy}/";
        // The KDV row puts the name before the trailing slash. All other rows put it after an
        // empty segment, giving "//name".
        var govde = ortak + (s.Tur == FisSatirTuru.Kdv ? _ad + "/" : "/" + _ad);
        // Descriptions longer than 127 characters are cut, not rejected.
        return govde.Length <= EnFazla ? govde : govde[..EnFazla];
    }
}
