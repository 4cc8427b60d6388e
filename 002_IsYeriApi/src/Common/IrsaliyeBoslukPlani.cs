/*
 * Finds missing sequence numbers in a set of waybill numbers and plans how to close one of them by
 * moving documents down. Bosluklar lists each integer absent between the smallest and largest
 * distinct Sira. Planla works on a sorted copy. Each turn it takes the next occupied number above
 * the current target and picks the highest-numbered document dated the same day. It moves that
 * document into the target, and the vacated number becomes the next target. A plan is refused if
 * the gap is occupied or outside the range, or if a document that would move has Gonderildi set.
 */
using System.Linq;

namespace IsYeriApi.Common;

public static class IrsaliyeBoslukPlani
{
    public static IReadOnlyList<int> Bosluklar(IEnumerable<IrsaliyeNo> belgeler)
    {
        // Duplicate Sira values count once, so a repeated number never creates a gap.
        var seri = belgeler.Select(b => b.Sira).Distinct().OrderBy(s => s).ToList();
        // With fewer than two distinct numbers there is no interior to scan.
        if (seri.Count < 2) return Array.Empty<int>();
        var bos = new List<int>();
        for (var i = 1; i < seri.Count; i++)
            for (var an = seri[i - 1] + 1; an < seri[i]; an++) bos.Add(an);
        return bos;
    }

    public static BoslukPlani Planla(int bosluk, IEnumerable<IrsaliyeNo> belgeler)
    {
        // Sorting keeps First/Last as min/max and lets the loop find the next higher number.
        // TryAdd keeps the first document seen for a repeated Sira.
        var dolu = new SortedDictionary<int, IrsaliyeNo>();
        foreach (var belge in belgeler) dolu.TryAdd(belge.Sira, belge);
        if (dolu.ContainsKey(bosluk))
            return new BoslukPlani(bosluk, false, $"{bosluk} numarası dolu — boşluk değil.", Array.Empty<TasimaAdimi>());
        // The Count check must come first because First/Last throw on an empty collection.
        if (dolu.Count == 0 || bosluk < dolu.Keys.First() || bosluk > dolu.Keys.Last())
            return new BoslukPlani(bosluk, false, $"{bosluk} serinin aralığı dışında.", Array.Empty<TasimaAdimi>());

        var adimlar = new List<TasimaAdimi>();
        var hedef = bosluk;
        // Each move sets the target to a number strictly above the old one, since kaynak is at
        // least sonraki. The chain therefore ends within Count turns.
        for (var tur = 0; tur <= dolu.Count; tur++)
        {
            // The -1 default marks that no occupied number lies above the target.
            var sonraki = dolu.Keys.FirstOrDefault(s => s > hedef, -1);
            // Reaching here means the gap has been pushed past the top of the series, e.g. numbers
            // 1, 3, 4 with gap 2 end with 4 freed.
            if (sonraki < 0) return new BoslukPlani(bosluk, adimlar.Count > 0, null, adimlar);
            var gun = dolu[sonraki].Tarih.Date;
            // The highest number on that day moves, e.g. numbers 3 and 5 on one day with target 2
            // move 5 into 2.
            var kaynak = dolu.Where(kv => kv.Value.Tarih.Date == gun).Max(kv => kv.Key);
            var tasinan = dolu[kaynak];
            if (tasinan.Gonderildi)
                return new BoslukPlani(bosluk, false,
                    $"{kaynak} numaralı belge GİB'e gönderilmiş ({gun:dd.MM.yyyy}) — taşınamaz. " + "Bu boşluk artık kapatılamaz.",
                    Array.Empty<TasimaAdimi>());
            adimlar.Add(new TasimaAdimi(kaynak, hedef, tasinan.Tarih));
            dolu.Remove(kaynak);
            // The moved document is stored under its new number, so later turns find it by its new
            // Sira and date.
            dolu[hedef] = tasinan with { Sira = hedef };
            hedef = kaynak;
        }
        return new BoslukPlani(bosluk, false, "Plan sonlanmadı (beklenmedik) — uygulanmadı.", Array.Empty<TasimaAdimi>());
    }
}
