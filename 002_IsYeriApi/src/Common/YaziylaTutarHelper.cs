/*
 * Turns a decimal amount into upper-case Turkish words for lira and kuruş. ToYaziya splits the
 * absolute value into whole lira and rounded kuruş, then TamSayiyaYaz writes each by cutting it
 * into three-digit groups from the top, spelling each with GrupYaz and adding its scale word.
 */
using System.Text;

namespace IsYeriApi.Common;

/// <summary>Tutar yazıya çevirme (SIFIR TÜRK LİRASI / NNN BİN TÜRK LİRASI).</summary>
public static class YaziylaTutarHelper
{
    /// <summary>
    /// Indexed by digit; the empty index 0 is never used because callers skip zero digits.
    /// </summary>
    private static readonly string[] Birler = { "", "BİR", "İKİ", "ÜÇ", "DÖRT", "BEŞ", "ALTI", "YEDİ", "SEKİZ", "DOKUZ" };
    private static readonly string[] Onlar = { "", "ON", "YİRMİ", "OTUZ", "KIRK", "ELLİ", "ALTMIŞ", "YETMİŞ", "SEKSEN", "DOKSAN" };
    private static readonly string[] Gruplar = { "", "BİN", "MİLYON", "MİLYAR", "TRİLYON" };

    public static string ToYaziya(decimal tutar)
    {
        if (tutar == 0m) return "SIFIR TÜRK LİRASI";
        var mutlak = Math.Abs(tutar);
        var tamKisim = (long)Math.Truncate(mutlak);
        // Decimal Math.Round rounds halves to even: 0.345 becomes 34.5, then 34 kuruş.
        var kurus = (long)Math.Round((mutlak - tamKisim) * 100m);
        var sb = new StringBuilder();
        // The sign is written once here, as every later step works on the absolute value.
        if (tutar < 0) sb.Append("EKSİ ");
        sb.Append(TamSayiyaYaz(tamKisim));
        sb.Append(" TÜRK LİRASI");
        if (kurus > 0)
        {
            sb.Append(' ');
            sb.Append(TamSayiyaYaz(kurus));
            sb.Append(" KURUŞ");
        }
        return sb.ToString();
    }

    private static string TamSayiyaYaz(long sayi)
    {
        if (sayi == 0) return "SIFIR";
        // Üç basamaklık gruplara böl
        var gruplar = new List<int>();
        var kalan = sayi;
        while (kalan > 0) { gruplar.Add((int)(kalan % 1000)); kalan /= 1000; }

        var parcalar = new List<string>();
        for (var i = gruplar.Count - 1; i >= 0; i--)
        {
            var g = gruplar[i];
            // Zero groups are skipped: 1000005 gives BİR MİLYON BEŞ.
            if (g == 0) continue;
            var gruptaki = GrupYaz(g);
            if (i == 1 && g == 1) parcalar.Add("BİN"); // "BİR BİN" değil, "BİN"
            else if (i > 0) parcalar.Add($"{gruptaki} {Gruplar[i]}");
            else parcalar.Add(gruptaki);
        }
        return string.Join(" ", parcalar);
    }

    private static string GrupYaz(int grup)
    {
        var parcalar = new List<string>();
        var yuzler = grup / 100;
        var kalan = grup % 100;
        var onlarBasamak = kalan / 10;
        var birler = kalan % 10;

        // BİR is dropped before YÜZ, so 101 gives YÜZ BİR.
        if (yuzler == 1) parcalar.Add("YÜZ");
        else if (yuzler > 1) parcalar.Add($"{Birler[yuzler]} YÜZ");

        if (onlarBasamak > 0) parcalar.Add(Onlar[onlarBasamak]);
        if (birler > 0) parcalar.Add(Birler[birler]);

        return string.Join(" ", parcalar);
    }
}
