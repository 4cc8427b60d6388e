/*
 * Links pending return drafts to return documents in one greedy pass. Dated documents are grouped
 * by trimmed account code. Dated drafts are then visited oldest first, and each takes the closest
 * unclaimed document of its account that falls inside the day window and the amount tolerance. A
 * claimed document is recorded by account, series and sequence, so no later draft can take it, and
 * the visiting order decides who wins a contested document. The result pairs the set of linked
 * draft Uuids with one match record per linked draft.
 */
namespace IsYeriApi.Application.Services;

/// <summary>
/// Workcube'te henüz satırları girilmemiş iade taslaklarını iade
/// belgeleriyle ilişkilendirir. Aday belgeler aynı cariye ait olmalı ve
/// fatura tarihi taslak tarihine ±60 gün uzaklıkta olmalıdır. Belge net
/// tutarı %0/%1/%8/%10/%20 oranlarıyla artırıldığında taslak tutarına
/// en fazla 1 TL farkla en yakın gelen belge seçilir. Aynı iade belgesi
/// bir taslakta zaten kullanılmışsa yeniden atanmaz.
/// </summary>
public static class BekleyenIadeEslestirici
{
    public const int PencereGun = 60;
    public static readonly decimal ToleransTl = 1.00m;
    /// <summary>
    /// Example: a net of 100 against a draft of 120.50 gives gaps of 20.50, 19.50, 12.50, 10.50 and
    /// 0.50, so the 20% rate wins and its 0.50 gap passes the tolerance.
    /// </summary>
    private static readonly decimal[] Oranlar = [0m, 0.01m, 0.08m, 0.10m, 0.20m];

    public sealed record IadeBelgesi(
        string CariKod,
        string? Seri,
        int Sira,
        DateOnly? Tarih,
        decimal Net);

    public sealed record TaslakFatura(
        string Uuid,
        string CariKod,
        DateOnly? Tarih,
        decimal Tutar);

    public sealed record Eslesme(
        string Uuid,
        string CariKod,
        string? Seri,
        int Sira,
        decimal TaslakTutar,
        decimal IadeNet);

    public static (IReadOnlyCollection<string> BaglananUuidler, IReadOnlyList<Eslesme> Eslesmeler)
        Bastir(
            IReadOnlyCollection<TaslakFatura> taslaklar,
            IReadOnlyCollection<IadeBelgesi> iadeBelgeleri)
    {
        var baglanan = new HashSet<string>(StringComparer.Ordinal);
        var eslesmeler = new List<Eslesme>();

        if (taslaklar.Count == 0 || iadeBelgeleri.Count == 0)
            return (baglanan, eslesmeler);

        // Undated documents are dropped because the day window cannot be checked for them, and
        // grouping ignores case after trimming.
        var cariyePorets = iadeBelgeleri
            .Where(b => b.Tarih != null)
            .GroupBy(b => b.CariKod.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.ToList(),
                StringComparer.OrdinalIgnoreCase);

        // The account is upper-cased before it goes into this key because tuple equality compares
        // the strings case-sensitively, while the series stays case-sensitive.
        var kullanilan = new HashSet<(string, string, int)>();

        // The Uuid tie-break keeps the claiming order fixed for drafts that share a date, and
        // undated drafts are never linked.
        foreach (var taslak in taslaklar
            .Where(t => t.Tarih != null)
            .OrderBy(t => t.Tarih)
            .ThenBy(t => t.Uuid, StringComparer.Ordinal))
        {
            if (!cariyePorets.TryGetValue(taslak.CariKod.Trim(), out var adaylar))
                continue;

            IadeBelgesi? en = null;
            var enFark = decimal.MaxValue;
            foreach (var iade in adaylar)
            {
                var anahtar = (taslak.CariKod.Trim().ToUpperInvariant(), iade.Seri?.Trim() ?? "", iade.Sira);
                if (kullanilan.Contains(anahtar))
                    continue;

                var gunFarki = Math.Abs(iade.Tarih!.Value.DayNumber - taslak.Tarih!.Value.DayNumber);
                if (gunFarki > PencereGun)
                    continue;

                var fark = EnYakinFark(taslak.Tutar, iade.Net);
                // Strict less-than keeps the earlier candidate in input order when two gaps are
                // equal.
                if (fark <= ToleransTl && fark < enFark)
                {
                    en = iade;
                    enFark = fark;
                }
            }

            if (en == null) continue;

            kullanilan.Add((taslak.CariKod.Trim().ToUpperInvariant(), en.Seri?.Trim() ?? "", en.Sira));
            baglanan.Add(taslak.Uuid);
            eslesmeler.Add(new Eslesme(
                taslak.Uuid, taslak.CariKod, en.Seri, en.Sira, taslak.Tutar, en.Net));
        }

        return (baglanan, eslesmeler);
    }

    /// <summary>
    /// Her oran icin |taslak - net * (1 + oran)| farkini hesaplar ve
    /// en kucuk farki dondurur.
    /// </summary>
    private static decimal EnYakinFark(decimal taslakTutar, decimal iadeNet)
    {
        var enFark = decimal.MaxValue;
        foreach (var oran in Oranlar)
        {
            var fark = Math.Abs(taslakTutar - iadeNet * (1m + oran));
            if (fark < enFark)
                enFark = fark;
        }
        return enFark;
    }
}
