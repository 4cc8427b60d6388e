using System;
using System.Collections.Generic;
using System.Linq;

namespace IsYeriApi.Common;

/// <summary>
/// Fişin mevcut satırı: hesap, tutar, miktar kolonları M3..M6 ve grup anahtarı alanları.
/// </summary>
public sealed record FisMevcutSatir(
    int SatirNo, string HesapKod, decimal Tutar,
    decimal M3, decimal M4, decimal M5, decimal M6,
    string SorumlulukKodu, string ProjeKodu, bool KurFarki);

/// <summary>
/// Karşılaştırma sonucu.
/// Ayni = fiş üretilen satırlarla aynıysa;
/// Ozet = nelerin tutmadığı;
/// ParaAyni: satırlar farklı ama para toplamları aynıysa true.
/// </summary>
public sealed record FisFarki(bool Ayni, string Ozet, bool ParaAyni = false);

public static class FaturaFisKarsilastirma
{
    private static readonly decimal TutarToleransi = 0.005m;
    private static readonly decimal MiktarGoreli = 0.000001m; // göreli miktar toleransı
    private static readonly decimal ParaToleransi = 0.03m;

    /// <summary>
    /// Mevcut fiş ile üretilen satırları sıra dışı eşler: (HesapKod, SorumlulukKodu,
    /// ProjeKodu, KurFarki) anahtarına göre gruplar; her grup tutara göre sıralanır ve
    /// eşlenir. Eşleşen satırın tutarı (0.5 krş tolerans), sonra miktar kolonları
    /// M3/M4/M5/M6 (göreli tolerans) karşılaştırılır.
    /// </summary>
    public static FisFarki Karsilastir(
        IReadOnlyList<FisMevcutSatir> mevcut, IReadOnlyList<FisSatiri> uretilen)
    {
        if (mevcut.Count == 0)
            return new FisFarki(false, "Fiş yok.");

        // Sorting each group by amount pairs lines regardless of their order in the voucher; two
        // groups with equal amounts in different order still match.
        var mevcutGruplar = mevcut.GroupBy(Anahtar).ToDictionary(g => g.Key, g => g.OrderBy(x => x.Tutar).ToList());
        var uretilenGruplar = uretilen.GroupBy(Anahtar).ToDictionary(g => g.Key, g => g.OrderBy(x => x.Tutar).ToList());
        var farklar = new List<string>();

        // Ordinal ordering keeps the summary text the same from run to run for the same input.
        foreach (var anahtar in mevcutGruplar.Keys.Union(uretilenGruplar.Keys).OrderBy(x => x, StringComparer.Ordinal))
        {
            mevcutGruplar.TryGetValue(anahtar, out var mg);
            uretilenGruplar.TryGetValue(anahtar, out var ug);
            // The account code comes first in the key, so the part before the first '|' is that
            // code.
            var hesap = anahtar.Split('|')[0];

            // A key missing from one side is reported with its group total; at least one side is
            // always present because keys come from the union.
            if (mg is null)
                farklar.Add($"fişte olmayan satır: {hesap} {Tl(ug!.Sum(x => x.Tutar))}");
            else if (ug is null)
                farklar.Add($"fişte fazla satır: {hesap} {Tl(mg.Sum(x => x.Tutar))}");
            else if (mg.Count != ug.Count)
                farklar.Add($"{hesap}: {mg.Count} satır var, {ug.Count} olmalı");
            else
                for (var i = 0; i < mg.Count; i++)
                {
                    var m = mg[i]; var u = ug[i];
                    if (Math.Abs(m.Tutar - u.Tutar) > TutarToleransi)
                        farklar.Add($"{hesap}: fişte {Tl(m.Tutar)}, olması gereken {Tl(u.Tutar)}");
                    else
                    {
                        // Quantity columns are checked only when the amount matches, so each pair
                        // yields at most one difference.
                        var (k3, k4, k5, k6) = u.Kolonlar;
                        if (!Yakin(m.M3, k3) || !Yakin(m.M4, k4) || !Yakin(m.M5, k5) || !Yakin(m.M6, k6))
                            farklar.Add($"{hesap}: miktar kolonları farklı (fişte {m.M3:0.####}/{m.M4:0.####}/{m.M5:0.####}/{m.M6:0.####}, " +
                                        $"olması gereken {k3:0.####}/{k4:0.####}/{k5:0.####}/{k6:0.####})");
                    }
                }
        }

        // Money totals are computed only when lines differ; a match implies they agree.
        if (farklar.Count > 0)
            return new FisFarki(false, string.Join("; ", farklar), ParaAyni: ParaAyniMi(mevcut, uretilen));

        return new FisFarki(true, "Fiş güncel.", ParaAyni: true);
    }

    /// <summary>
    /// Satırlar farklı olsa da fişteki borç, alacak ve KDV farkı toplamları üretilen
    /// satırlarınkiyle tolerans içinde aynıysa true döner.
    /// </summary>
    private static bool ParaAyniMi(IReadOnlyList<FisMevcutSatir> mevcut, IReadOnlyList<FisSatiri> uretilen)
    {
        var (mevcutBorc, mevcutAlacak, mevcutKdvFarki) = Toplamlar(mevcut.Select(s => (s.HesapKod, s.Tutar)));
        var (gonBorc, gonAlacak, gonKdvFarki) = Toplamlar(uretilen.Select(s => (s.HesapKod, s.Tutar)));
        return Math.Abs(mevcutBorc - gonBorc) <= ParaToleransi
            && Math.Abs(mevcutAlacak - gonAlacak) <= ParaToleransi
            && Math.Abs(mevcutKdvFarki - gonKdvFarki) <= ParaToleransi;
    }

    // Pozitif tutar borca, negatif tutar alacağa yazılır.
    // `391` ile başlayan hesaplar KDV farkından düşülür, `191` ile başlayanlar eklenir.
    private static (decimal borc, decimal alacak, decimal kdvFarki) Toplamlar(IEnumerable<(string hesapKod, decimal tutar)> satirlar)
    {
        decimal borc = 0, alacak = 0, kdvFarki = 0;
        foreach (var (hesapKod, tutar) in satirlar)
        {
            // A zero amount falls to the credit side but adds nothing.
            if (tutar > 0) borc += tutar; else alacak += -tutar;
            var n = hesapKod.Trim();
            // Only prefixes after trimming count; for example, 391 with -18 adds 18 to the VAT
            // difference.
            if (n.StartsWith("391", StringComparison.Ordinal)) kdvFarki -= tutar;
            else if (n.StartsWith("191", StringComparison.Ordinal)) kdvFarki += tutar;
        }
        return (borc, alacak, kdvFarki);
    }

    /// <summary>
    /// Trimming makes codes padded with spaces fall into the same group as unpadded ones.
    /// </summary>
    private static string Anahtar(FisMevcutSatir s) =>
        $"{s.HesapKod.Trim()}|{s.SorumlulukKodu.Trim()}|{s.ProjeKodu.Trim()}|{s.KurFarki}";

    private static string Anahtar(FisSatiri s) =>
        $"{s.HesapKod.Trim()}|{s.SorumlulukKodu?.Trim()}|{s.ProjeKodu?.Trim()}|{s.KurFarki}";

    /// <summary>
    /// The tolerance scales with the expected value and never drops below 0.000001; for b = 5000 it
    /// allows up to 0.005.
    /// </summary>
    private static bool Yakin(decimal a, decimal b)
        => Math.Abs(a - b) <= MiktarGoreli * Math.Max(1m, Math.Abs(b));

    private static string Tl(decimal d) => d.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
}
