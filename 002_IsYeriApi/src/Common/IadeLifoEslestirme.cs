/*
 * Finds which sale lines a given return line closes by replaying a movement ledger in date order,
 * where each return consumes the newest remaining sale quantities first. Coz runs the replay,
 * NetBirim prices a sale line after its discount amounts, and KaynakYap turns each consumed sale
 * line into a Kaynak. The result carries the closed quantity, a quantity-weighted net unit price
 * and the sources.
 */
namespace IsYeriApi.Common;
public static class IadeLifoEslestirme
{
    public const int MikroKademe = 6;
    public const int FiyatHane = 6;

    public enum IadeLifoDurum { Cozuldu, KaynakYok }

    public sealed record Hareket(
        DateTime Tarih,
        string Seri,
        int Sira,
        int SatirNo,
        Guid SthGuid,
        bool Satis,
        decimal Miktar,
        decimal BirimFiyat,
        IReadOnlyList<decimal> IskTutar);

    public sealed record Kaynak(
        DateTime Tarih,
        string Seri,
        int Sira,
        decimal Miktar,
        decimal BirimFiyat,
        decimal NetBirimFiyat,
        IReadOnlyList<decimal> IskYuzde);

    public sealed record IadeLifoSonuc(
        IadeLifoDurum Durum,
        decimal KapananMiktar,
        decimal NetBirimFiyat,
        IReadOnlyList<Kaynak> Kaynaklar)
    {
        internal static IadeLifoSonuc Bos(IadeLifoDurum durum)
            => new(durum, 0, 0, Array.Empty<Kaynak>());
    }

    /// <summary>
    /// Returns replayed before the target also use up sale quantities, so the target gets only what
    /// is still open. Example: sale A of 10, then sale B of 5, then a target return of 7: B gives 5
    /// and A gives 2, so the closed quantity is 7.
    /// </summary>
    public static IadeLifoSonuc Coz(IReadOnlyList<Hareket> defter, Guid hedefGuid)
    {
        // Zero and negative quantities are dropped. On equal dates, sales sort before returns, so
        // a return can consume a sale dated the same day.
        List<Hareket> siralı = defter
            .Where(h => h.Miktar > 0)
            .OrderBy(h => h.Tarih)
            .ThenByDescending(h => h.Satis)
            .ThenBy(h => h.Sira)
            .ThenBy(h => h.SatirNo)
            .ToList();

        List<(Hareket Parti, decimal Kalan)> kuyruk = new();
        // Stays null until the target return is reached, so what earlier returns consume is taken
        // from the queue but not recorded.
        List<(Hareket Parti, decimal Pay)>? kaynakListesi = null;
        bool hedefBulundu = false;

        foreach (Hareket h in siralı)
        {
            if (h.Satis)
            {
                kuyruk.Add((h, h.Miktar));
                continue;
            }

            bool hedefMi = h.SthGuid == hedefGuid;
            if (hedefMi)
            {
                hedefBulundu = true;
                kaynakListesi = new List<(Hareket, decimal)>();
            }

            decimal iadeKalan = h.Miktar;
            // Walking from the end of the queue takes the latest sale first. Any return quantity
            // left once the queue runs out is not carried anywhere.
            for (int i = kuyruk.Count - 1; i >= 0 && iadeKalan > 0; i--)
            {
                (Hareket parti, decimal kalan) = kuyruk[i];
                if (kalan <= 0) continue;
                decimal pay = Math.Min(kalan, iadeKalan);
                kuyruk[i] = (parti, kalan - pay);
                iadeKalan -= pay;
                kaynakListesi?.Add((parti, pay));
            }

            // Movements after the target cannot change its sources.
            if (hedefMi) break;
        }

        // Also covers a target that found every sale already consumed.
        if (!hedefBulundu || kaynakListesi == null || kaynakListesi.Count == 0)
            return IadeLifoSonuc.Bos(IadeLifoDurum.KaynakYok);

        decimal kapananMiktar = kaynakListesi.Sum(t => t.Pay);
        if (kapananMiktar <= 0)
            return IadeLifoSonuc.Bos(IadeLifoDurum.KaynakYok);

        // Weighted by the quantity taken from each sale. For example, 5 at 12 and 2 at 9 give 78 /
        // 7, which rounds to 11.142857.
        decimal netToplam = kaynakListesi.Sum(t => NetBirim(t.Parti) * t.Pay);
        decimal netBirim = netToplam / kapananMiktar;

        // Entries that share a sale line guid are merged by summing their quantities, and the
        // sources are listed newest first.
        List<Kaynak> kaynaklar = kaynakListesi
            .GroupBy(t => t.Parti.SthGuid)
            .Select(g => KaynakYap(g.First().Parti, g.Sum(x => x.Pay)))
            .OrderByDescending(k => k.Tarih)
            .ThenByDescending(k => k.Sira)
            .ToList();

        return new IadeLifoSonuc(
            IadeLifoDurum.Cozuldu,
            kapananMiktar,
            Math.Round(netBirim, FiyatHane, MidpointRounding.AwayFromZero),
            kaynaklar);
    }

    /// <summary>
    /// The gross amount is rounded to 2 decimals before the discounts are subtracted, and the net
    /// is floored at zero. For example, 3 × 10.005 = 30.015 rounds to 30.02, and subtracting a
    /// discount of 2 gives 28.02 / 3 = 9.34.
    /// </summary>
    private static decimal NetBirim(Hareket parti)
    {
        if (parti.Miktar <= 0) return 0;
        decimal araToplam = Math.Round(parti.BirimFiyat * parti.Miktar, 2, MidpointRounding.AwayFromZero);
        decimal net = araToplam - parti.IskTutar.Sum();
        if (net < 0) net = 0;
        return net / parti.Miktar;
    }

    /// <summary>
    /// Unlike the 6-decimal weighted price in the result, the net unit price here is rounded to 2
    /// decimals, and zero discount percentages are left out.
    /// </summary>
    private static Kaynak KaynakYap(Hareket parti, decimal kapanan)
    {
        decimal araToplam = Math.Round(parti.BirimFiyat * parti.Miktar, 2, MidpointRounding.AwayFromZero);
        decimal net = NetBirim(parti);
        return new Kaynak(
            parti.Tarih,
            parti.Seri,
            parti.Sira,
            kapanan,
            parti.BirimFiyat,
            Math.Round(net, 2, MidpointRounding.AwayFromZero),
            IskontoKademe.Yuzdeler(araToplam, parti.IskTutar, MikroKademe).Where(o => o != 0).ToList());
    }
}
