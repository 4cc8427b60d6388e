/*
 * Decides, from the pending-invoice count, the stored stamp and Turkey-local time, whether to send
 * nothing, a first silent stamp, an increase notice or a daily reminder. Ver keeps no state of its
 * own, so all memory between decisions lives in the stamp passed in and the one it returns.
 */
using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Common;

public sealed record FiyatlamaKarari(
    FiyatlamaBildirimTuru Tur,
    string? Govde,
    FiyatlamaBildirimDamgasi? YazilacakDamga);

public static class FiyatlamaBildirimKurali
{
    public const int SessizBaslangicSaati = 21;
    public const int SessizBitisSaati = 7;
    public const int HatirlatmaSaati = 9;

    public static FiyatlamaKarari Ver(
        int yeniSayi,
        FiyatlamaBildirimDamgasi? damga,
        DateTime trSimdi,
        int kullaniciId)
    {
        var bugun = DateOnly.FromDateTime(trSimdi);

        // Quiet hours run from 21:00 to 06:59, and nothing is sent or stamped then, so any change
        // is only seen from 07:00 on.
        if (trSimdi.Hour >= SessizBaslangicSaati || trSimdi.Hour < SessizBitisSaati)
            return new FiyatlamaKarari(FiyatlamaBildirimTuru.Yok, null, null);

        if (damga is null)
            return new FiyatlamaKarari(FiyatlamaBildirimTuru.Baslangic, null,
                new FiyatlamaBildirimDamgasi(kullaniciId, yeniSayi, null));

        // Example: stored 3 and now 5 gives "2 yeni fatura geldi — toplam 5 ..."; stamping today
        // here also blocks that day's reminder.
        if (yeniSayi > damga.SonSayi)
        {
            var arttı = yeniSayi - damga.SonSayi;
            var govde = $"{Sayi(arttı)} yeni fatura geldi — toplam {Sayi(yeniSayi)} fatura onayınızı bekliyor.";
            var sonuc = new FiyatlamaBildirimDamgasi(kullaniciId, yeniSayi, bugun);
            return new FiyatlamaKarari(FiyatlamaBildirimTuru.Artis, govde, sonuc);
        }

        // A reminder needs pending invoices, a time of 09:00 or later, and no reminder already
        // stamped for today.
        var hatirlatmaVar = yeniSayi > 0
                            && trSimdi.Hour >= HatirlatmaSaati
                            && damga.SonHatirlatmaGun != bugun;

        if (hatirlatmaVar)
        {
            var govde = $"{Sayi(yeniSayi)} fatura onayınızı bekliyor.";
            var sonuc = new FiyatlamaBildirimDamgasi(kullaniciId, yeniSayi, bugun);
            return new FiyatlamaKarari(FiyatlamaBildirimTuru.Hatirlatma, govde, sonuc);
        }

        // A decrease, or a reminder that is held back, only refreshes the count and keeps the old
        // reminder day.
        if (yeniSayi != damga.SonSayi)
        {
            var eski = new FiyatlamaBildirimDamgasi(kullaniciId, yeniSayi, damga.SonHatirlatmaGun);
            return new FiyatlamaKarari(FiyatlamaBildirimTuru.Yok, null, eski);
        }

        return new FiyatlamaKarari(FiyatlamaBildirimTuru.Yok, null, null);
    }

    private static string Sayi(int n) => n.ToString("N0", TrKultur);

    internal static readonly System.Globalization.CultureInfo TrKultur =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
}
