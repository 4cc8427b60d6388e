using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>Bir ayın ham KDV verisi (hesaplanan, indirilecek, sorumlu KDV, tahakkuk ve 190/360 hesap hareketleri).</summary>
public sealed record KdvAyHam(int Ay, decimal Hesaplanan, decimal Indirilecek, decimal SorumluKdv, bool TahakkukVar, decimal TahakkukOdenecek, decimal Net190, decimal Net360Odenecek);

/// <summary>Bir yılın ham KDV verisi: açılış bakiyeleri ve aylar.</summary>
public sealed record KdvYilHam(int Yil, decimal Acilis190, decimal Acilis360Odenecek, IReadOnlyList<KdvAyHam> Aylar);

/// <summary>
/// Aylık KDV takip zinciri: her ayın ödenecek/devreden tutarı, tahakkuk farkı ve son ödeme günü.
/// </summary>
public static class KdvTakipHesabi
{
    public const string DurumDevam = "devam";
    public const string DurumTahakkuk = "tahakkuk";
    public const string DurumHesaplandi = "hesaplandi";

    public const decimal FarkTolerans = 1m;

    /// <summary>
    /// Dönemi izleyen ayın 26'sı; hafta sonuna denk gelirse pazartesiye kaydırılır.
    /// </summary>
    public static DateTime SonOdemeGunu(int yil, int ay)
    {
        // December rolls over to January 26 of the following year.
        int ayDevret = ay == 12 ? 1 : ay + 1;
        int yilDevret = ay == 12 ? yil + 1 : yil;
        var son = new DateTime(yilDevret, ayDevret, 26);
        return son.DayOfWeek switch
        {
            DayOfWeek.Sunday => son.AddDays(1),
            DayOfWeek.Saturday => son.AddDays(2),
            _ => son
        };
    }

    /// <summary>
    /// Yılın başından son aya kadar devreden KDV zincirini kurar. Tahakkuk olan aylarda sonraki aya
    /// 190 hesabının bakiyesi, olmayan aylarda hesaplanan devreden aktarılır.
    /// </summary>
    public static IReadOnlyList<KdvTakipAyDto> Zincir(KdvYilHam ham, DateTime bugun)
    {
        // Past years run through December, the current year through the current month, and future
        // years yield an empty list.
        int sonAy = ham.Yil < bugun.Year ? 12 : ham.Yil == bugun.Year ? bugun.Month : 0;
        var byAy = ham.Aylar.ToDictionary(a => a.Ay);
        var liste = new List<KdvTakipAyDto>(sonAy);

        decimal devredenGiris = Math.Max(ham.Acilis190, 0m);
        // Unlike the opening carry-forward, the running 190 balance starts unfloored, so a
        // negative opening balance reduces later monthly movements before the zero floor applies.
        decimal tahakkukDevreden = ham.Acilis190;

        for (int ay = 1; ay <= sonAy; ay++)
        {
            // Months with no data count as all zeros, so the chain still advances through them.
            var veri = byAy.GetValueOrDefault(ay)
                ?? new KdvAyHam(ay, 0m, 0m, 0m, false, 0m, 0m, 0m);

            tahakkukDevreden += veri.Net190;
            decimal sonuc = veri.Hesaplanan - veri.Indirilecek - devredenGiris;
            decimal odenecek = Math.Max(sonuc, 0m);
            decimal bekleyenDevreden = Math.Max(-sonuc, 0m);

            decimal? tahakkukOdenecek = null;
            decimal? tahakkukDev = null;
            decimal? tahakkukFark = null;
            if (veri.TahakkukVar)
            {
                tahakkukOdenecek = veri.TahakkukOdenecek;
                tahakkukDev = Math.Max(tahakkukDevreden, 0m);
                // Compares the computed result with the filed net (accrued payable minus the 190
                // carry-forward); e.g. sonuc 500, accrued 800, carry-forward 300 gives a
                // difference of 0.
                decimal fark = sonuc - (tahakkukOdenecek.Value - tahakkukDev.Value);
                // Differences within one lira in either direction are reported as zero, so that
                // rounding gaps do not show up as discrepancies.
                tahakkukFark = Math.Abs(fark) <= FarkTolerans ? 0m : Yuvarla(fark);
            }

            string durum = veri.TahakkukVar
                ? DurumTahakkuk
                : ham.Yil == bugun.Year && ay == bugun.Month ? DurumDevam : DurumHesaplandi;

            liste.Add(new KdvTakipAyDto
            {
                Yil = ham.Yil,
                Ay = ay,
                Hesaplanan = Yuvarla(veri.Hesaplanan),
                Indirilecek = Yuvarla(veri.Indirilecek),
                OncekiDevreden = Yuvarla(devredenGiris),
                Sonuc = Yuvarla(sonuc),
                Odenecek = Yuvarla(odenecek),
                Devreden = Yuvarla(bekleyenDevreden),
                SorumluKdv = Yuvarla(veri.SorumluKdv),
                TahakkukVar = veri.TahakkukVar,
                TahakkukOdenecek = tahakkukOdenecek is { } to ? Yuvarla(to) : null,
                TahakkukDevreden = tahakkukDev is { } td ? Yuvarla(td) : null,
                TahakkukFarki = tahakkukFark,
                Durum = durum,
                SonOdemeTarihi = SonOdemeGunu(ham.Yil, ay),
            });

            // After a filed accrual, the next month's opening carry-forward comes from the running
            // 190 balance (floored at zero), not from this month's computed carry-forward, so any
            // mismatch is absorbed here instead of compounding.
            devredenGiris = veri.TahakkukVar ? Math.Max(tahakkukDevreden, 0m) : bekleyenDevreden;
        }

        return liste;
    }

    /// <summary>
    /// Ödenmemiş tahakkuk: 360 hesabının açılış bakiyesi ile son aya kadarki aylık hareketlerinin toplamı (negatifse sıfır).
    /// </summary>
    public static decimal OdenmemisTahakkuk(KdvYilHam ham, DateTime bugun)
    {
        // Uses the same month cutoff as Zincir, so the unpaid total covers exactly the months
        // shown.
        int sonAy = ham.Yil < bugun.Year ? 12 : ham.Yil == bugun.Year ? bugun.Month : 0;
        decimal toplam = ham.Acilis360Odenecek
            + ham.Aylar.Where(a => a.Ay <= sonAy).Sum(a => a.Net360Odenecek);
        return Yuvarla(Math.Max(toplam, 0m));
    }

    /// <summary>
    /// Yılın takip tablosunu oluşturur. Cari yılda beyan dönemi (bir önceki ay; Ocak'ta önceki yılın Aralık'ı),
    /// cari ay ve beyan dönemine kalan gün özet olarak eklenir.
    /// </summary>
    public static KdvTakipDto Olustur(KdvYilHam ham, KdvYilHam? oncekiYil, DateTime bugun)
    {
        var aylar = Zincir(ham, bugun);
        KdvTakipOzetDto? ozet = null;
        if (ham.Yil == bugun.Year && aylar.Count > 0)
        {
            int beyanYil = bugun.Month == 1 ? bugun.Year - 1 : bugun.Year;
            int beyanAy = bugun.Month == 1 ? 12 : bugun.Month - 1;
            // In January the filing period is the previous December, so it is taken from the
            // previous year's chain, and it is null if that year is missing.
            KdvTakipAyDto? beyan = beyanYil == ham.Yil ? aylar.FirstOrDefault(a => a.Ay == beyanAy)
                : oncekiYil is null ? null : Zincir(oncekiYil, bugun).FirstOrDefault(a => a.Ay == beyanAy);
            ozet = new KdvTakipOzetDto
            {
                BeyanDonemi = beyan,
                CariAy = aylar[^1],
                KalanGun = (SonOdemeGunu(beyanYil, beyanAy).Date - bugun.Date).Days,
            };
        }

        return new KdvTakipDto
        {
            Yil = ham.Yil,
            Aylar = aylar,
            Ozet = ozet,
            OdenmemisTahakkuk = OdenmemisTahakkuk(ham, bugun),
        };
    }

    /// <summary>Kuruş hassasiyetinde, yarım değerler sıfırdan uzağa yuvarlanır.</summary>
    private static decimal Yuvarla(decimal d)
        => Math.Round(d, 2, MidpointRounding.AwayFromZero);
}
