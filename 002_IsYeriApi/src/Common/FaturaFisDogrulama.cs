using System.Globalization;

namespace IsYeriApi.Common;

/// <summary>
/// Kesilmiş bir elektronik belgenin kendi faturasındaki muhasebe fişiyle uyumu — fişi olmayan ya da
/// faturadan sapan belgeyi fatura aşamasında görünür kılmak için.
///
/// Mikro'da fatura açıp kaydedilmezse fiş yazılmaz — kalemi muhasebeye hiç girmeyen bir belgenin KDV'si
/// beyannamede yoktur.
///
/// Bu saf bir hesaplayıcıdır: veri erişimi yapmaz.
/// </summary>
public sealed record FaturaFisOzeti(
    int FisSatir,
    decimal FisBorc,
    decimal FisKdv,
    decimal FaturaBrut,
    decimal FaturaKdv,
    bool Muaf = false);

/// <summary>
/// Fatura/taslak ile muhasebe fişi tutması — <see cref="FaturaFisOzeti"/> üzerinden. Tek örüntü için tek
/// yazı üretilir; listedeki aynı örüntülü satırlar bilerek aynı cümleyi alır.
/// </summary>
public static class FaturaFisUyumu
{
    /// <summary>Fiş ile fatura arasında kabul edilen fark payı (₺).</summary>
    public const decimal Tolerans = 1.00m;

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <returns>Taslak gerekçesinin sonuna eklenecek cümle; sorun yoksa null.</returns>
    public static string? Gerekce(string no, FaturaFisOzeti? o)
    {
        // A missing summary or an exempt one never produces a warning.
        if (o is null || o.Muaf) return null;
        if (o.FisSatir == 0)
        {
            // Tutarı pay içinde kalan belgede fiş yokluğu uyarılmaz.
            if (Math.Abs(o.FaturaBrut) <= Tolerans && Math.Abs(o.FaturaKdv) <= Tolerans) return null;
            return $"{no} için muhasebe fişi yok — bu haliyle KDV ({Tl(o.FaturaKdv)}) beyannameye girmez. "
                 + "Mikro'da faturayı açıp kaydedin (fiş oluşur); fiş oluşunca kendiliğinden gönderilecek.";
        }

        // Debit is compared with gross and voucher VAT with invoice VAT, each within 1.00 ₺. A
        // 0.99 difference passes and 1.01 warns.
        if (Math.Abs(o.FisBorc - o.FaturaBrut) <= Tolerans && Math.Abs(o.FisKdv - o.FaturaKdv) <= Tolerans)
            return null;

        // The sentence depends only on the amounts, so rows with the same figures and number
        // pattern get the same text.
        return $"{no} muhasebe fişi faturayla uyuşmuyor: fatura {Tl(o.FaturaBrut)} (KDV {Tl(o.FaturaKdv)}), "
             + $"fiş {Tl(o.FisBorc)} (KDV {Tl(o.FisKdv)}). Fiş faturanın güncel tutarını yansıtmıyor; "
             + "gönderilirse KDV beyannamesi faturadan sapar. Mikro'da faturayı açıp kaydedin (fiş yenilenir); düzelince kendiliğinden gönderilecek.";
    }

    private static string Tl(decimal tutar) => tutar.ToString("N2", Tr) + " ₺";
}
