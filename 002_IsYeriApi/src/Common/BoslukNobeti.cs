/*
 * Simulates closing gaps in delivery-note numbering. Gaps at or above the threshold come from
 * IrsaliyeBoslukPlani, and each one is planned and then trimmed by a settling window. Applied
 * moves go into a sorted working copy, so later rounds see the renumbered documents. Every
 * qualifying gap gets one decision, holding either the steps applied or a skip reason.
 */
using System.Linq;

namespace IsYeriApi.Common;

public sealed record IrsaliyeNo(
    int Sira,
    System.DateTime Tarih,
    bool Gonderildi,
    int GibSira = 0,
    System.DateTime? Olusturma = null,
    bool Iade = false
);

public static class IrsaliyeBoslukNobeti
{
    // Eşiği geçen her boşluk için bir KARAR, en fazla `enFazlaBosluk` tur uygulanır.
    // Her karar ya uygulanan adımları ya atlama nedenini söyler — sessizlik yok.
    public static System.Collections.Generic.IReadOnlyList<BoslukNobetKarari> Sec(
        System.Collections.Generic.IReadOnlyList<IrsaliyeNo> belgeler,
        int esik,
        System.DateTime simdiYerel,
        System.TimeSpan yerlesmePayi,
        int enFazlaBosluk)
    {
        var kararlar = new System.Collections.Generic.List<BoslukNobetKarari>();
        // A zero or negative round cap, or an empty document list, returns no decisions.
        if (enFazlaBosluk <= 0 || belgeler.Count == 0) return kararlar;

        // Simüle edilmiş durum: bir turun çıktısı (taşınmış sıralarla) sonrakinin
        // girdisi olur.
        var durum = belgeler.OrderBy(static b => b.Sira).ToList();
        int uygulanan = 0;

        foreach (int boyut in IrsaliyeBoslukPlani.Bosluklar(durum).Where(b => b >= esik))
        {
            // Once the cap is reached, each remaining gap is still reported, as a skip.
            if (uygulanan >= enFazlaBosluk)
            {
                kararlar.Add(new BoslukNobetKarari(boyut, System.Array.Empty<TasimaAdimi>(), false,
                    $"tur tavanı doldu ({enFazlaBosluk}) — sonraki koşuya kaldı"));
                continue;
            }

            BoslukPlani plan = IrsaliyeBoslukPlani.Planla(boyut, durum);
            if (!plan.Uygulanabilir)
            {
                kararlar.Add(new BoslukNobetKarari(boyut, System.Array.Empty<TasimaAdimi>(), false,
                    plan.Engel ?? "plan uygulanabilir değil"));
                continue;
            }

            // Yerleşme payı: kaynağı paydan daha yeni oluşturulmuş ilk adımda durulur;
            // ondan önceki adımlar uygulanır.
            var uygulanacak = new System.Collections.Generic.List<TasimaAdimi>();
            string? payNedeni = null;
            foreach (TasimaAdimi adim in plan.Adimlar)
            {
                IrsaliyeNo? kaynak = durum.FirstOrDefault(x => x.Sira == adim.Kaynak);
                // Steps stop at the first source created less than yerlesmePayi ago; created 10
                // minutes ago with a 30-minute window stops here. A source without Olusturma, or
                // not found, never stops them.
                if (kaynak?.Olusturma is { } yarat && simdiYerel - yarat < yerlesmePayi)
                {
                    payNedeni = $"{adim.Kaynak} numaralı belge {(simdiYerel - yarat).TotalMinutes:F0} " +
                        $"dakikalık — yerleşme payı ({yerlesmePayi.TotalMinutes:F0} dk) dolmadı";
                    break;
                }
                uygulanacak.Add(adim);
            }

            if (uygulanacak.Count == 0)
            {
                kararlar.Add(new BoslukNobetKarari(boyut, System.Array.Empty<TasimaAdimi>(), false,
                    payNedeni ?? "adım yok"));
                continue;
            }

            // Moves rewrite Sira on the working copy, and the re-sort keeps the next plan reading
            // documents in number order.
            foreach (TasimaAdimi adim in uygulanacak)
            {
                int i = durum.FindIndex(x => x.Sira == adim.Kaynak);
                if (i >= 0) durum[i] = durum[i] with { Sira = adim.Hedef };
            }
            durum.Sort((a, b) => a.Sira.CompareTo(b.Sira));
            // Kapanir is true only when every planned step was applied; a partial apply keeps the
            // settling reason and still counts toward the cap.
            kararlar.Add(new BoslukNobetKarari(boyut, uygulanacak, uygulanacak.Count == plan.Adimlar.Count, payNedeni));
            uygulanan++;
        }

        return kararlar;
    }
}

/// <summary>
/// Kaynak is the document's current Sira and Hedef the number it moves to.
/// </summary>
public sealed record TasimaAdimi(int Kaynak, int Hedef, System.DateTime KaynakTarih);

public sealed record BoslukNobetKarari(
    int Bosluk,
    System.Collections.Generic.IReadOnlyList<TasimaAdimi> Adimlar,
    bool Kapanir,
    string? Atlama
);
