namespace IsYeriApi.Application.Services;

/// <summary>
/// Taslak faturaları cari defterindeki gerçek faturalarla eşleştiren durumsuz eşleştirici.
///
/// İki aşamalı eşleştirme:
///   1. Belge No — ÖNCELİKLİ. Aynı Vkn altındaki, henüz kullanılmamış ve Belge No'su
///      taslağınkiyle (büyük/küçük harf duyarsız) aynı olan ilk defter satırı alınır.
///   2. Tarih + Tutar — aşama 1'de bulunamayan taslaklar için; Belge No'su boş olan,
///      tarihi aynı ve tutar farkı <see cref="ToleransTl"/> içinde kalan TEK bir aday
///      olmalı ve bu defter satırına başka hiçbir taslak aday olmamalıdır. Belirsiz
///      durumlara DOKUNULMAZ — sahte eşleşme riski kabul edilemez.
/// </summary>
public static class IslenmisFaturaEslestirici
{
    /// <summary>Tarih+Tutar eşleştirmesinde kabul edilen maksimum tutar farkı (TL).</summary>
    public const decimal ToleransTl = 0.05m;

    public sealed record TaslakFatura(
        string Uuid,
        string Vkn,
        string? BelgeNo,
        DateOnly? Tarih,
        decimal? Tutar);

    public sealed record DefterFaturasi(
        string Vkn,
        string CariKod,
        string Seri,
        int Sira,
        DateOnly Tarih,
        decimal Tutar,
        string? BelgeNo);

    /// <summary>Hangi eşleştirme kuralının bu sonucu ürettiği — teşhis/raporlama için.</summary>
    public sealed record Eslesme(
        string Uuid,
        string CariKod,
        string Seri,
        int Sira,
        string Kural);

    /// <summary>
    /// <see cref="TaslakFatura"/> kümesini <see cref="DefterFaturasi"/> kümesiyle eşleştirir.
    /// Dönen ilk değer: işlendiği anlaşılan taslak UUID'leri; ikinci değer ise denetim/rapor
    /// amacıyla hangi kuralın neyi neyle eşleştirdiği (bkz. <see cref="Eslesme"/>).
    /// </summary>
    public static (IReadOnlyCollection<string> Islenmis, IReadOnlyList<Eslesme> Eslesmeler)
        Esle(
            IReadOnlyCollection<TaslakFatura> taslaklar,
            IReadOnlyCollection<DefterFaturasi> defterFaturalari)
    {
        var islenmis = new HashSet<string>(StringComparer.Ordinal);
        var eslesmeler = new List<Eslesme>();

        // Empty input on either side returns two empty results.
        if (taslaklar.Count == 0 || defterFaturalari.Count == 0)
        {
            return (islenmis, eslesmeler);
        }

        // Tax numbers are trimmed and compared case-insensitively, so padded or differently cased
        // values still fall in the same group.
        var defterByVkn = defterFaturalari
            .GroupBy(d => d.Vkn.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(d => d.Seri, StringComparer.Ordinal).ThenBy(d => d.Sira).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Deterministik tüketim: aynı girdi (aynı sırayla) daima aynı sonucu verir.
        var ordered = taslaklar
            .OrderBy(t => t.Tarih)
            .ThenBy(t => t.Uuid, StringComparer.Ordinal)
            .ToList();

        // Used rows are keyed by account code, series and sequence (see Anahtar), not by tax
        // number, and this set is shared by both stages.
        var kullanildi = new HashSet<(string CariKod, string Seri, int Sira)>();

        // --- Aşama 1: Belge No (kesin) -------------------------------------------
        foreach (var taslak in ordered)
        {
            if (string.IsNullOrWhiteSpace(taslak.BelgeNo))
            {
                continue;
            }

            if (!defterByVkn.TryGetValue(taslak.Vkn.Trim(), out var adaylar))
            {
                continue;
            }

            // Ledger rows are pre-sorted by series then sequence, so when several unused rows
            // share a number, the lowest one is always taken first.
            var eslesen = adaylar.FirstOrDefault(d =>
                !Kullanildi(kullanildi, d)
                && !string.IsNullOrWhiteSpace(d.BelgeNo)
                && d.BelgeNo.Trim().Equals(taslak.BelgeNo.Trim(), StringComparison.OrdinalIgnoreCase));

            if (eslesen is null)
            {
                continue;
            }

            // Marking the row as used stops a second draft with the same number from claiming it.
            Isaretle(kullanildi, eslesen);
            islenmis.Add(taslak.Uuid);
            eslesmeler.Add(new Eslesme(taslak.Uuid, eslesen.CariKod, eslesen.Seri, eslesen.Sira, "belge no"));
        }

        // --- Aşama 2: Tarih + Tutar (guvenli, benzersiz) ---------------------------
        // Aşama 1'de hiçbir defter satırıyla eşleşmeyen taslaklar için.
        var belgeNoBilinsiz = new Dictionary<string, List<DefterFaturasi>>(StringComparer.Ordinal);
        foreach (var taslak in ordered)
        {
            // Drafts matched in stage 1, or lacking a date or amount, cannot take part in stage 2.
            if (islenmis.Contains(taslak.Uuid) || taslak.Tarih is null || taslak.Tutar is null)
            {
                continue;
            }

            if (!defterByVkn.TryGetValue(taslak.Vkn.Trim(), out var adaylar))
            {
                continue;
            }

            // Only rows without a document number qualify here. Rows that have one could have been
            // claimed in stage 1, so a mismatched number is never overridden by date and amount.
            var kalanAday = adaylar
                .Where(d => !Kullanildi(kullanildi, d)
                            && string.IsNullOrWhiteSpace(d.BelgeNo)
                            && d.Tarih == taslak.Tarih.Value
                            && Math.Abs(d.Tutar - taslak.Tutar.Value) <= ToleransTl)
                .ToList();

            if (kalanAday.Count > 0)
            {
                belgeNoBilinsiz[taslak.Uuid] = kalanAday;
            }
        }

        // Önce, her defter satırına aday olan taslak sayısını hesapla — belirsizlik kontrolü.
        var aday2den = new Dictionary<(string CariKod, string Seri, int Sira), int>();
        // Counts are taken over all stage-2 candidate lists before any match is made, so ambiguity
        // does not depend on draft order.
        foreach (var adaylar in belgeNoBilinsiz.Values)
        {
            foreach (var d in adaylar)
            {
                var anahtar = Anahtar(d);
                aday2den[anahtar] = aday2den.GetValueOrDefault(anahtar) + 1;
            }
        }

        foreach (var taslak in ordered)
        {
            // Drafts with zero or several remaining candidates are left unmatched; ambiguous cases
            // are never guessed.
            if (!belgeNoBilinsiz.TryGetValue(taslak.Uuid, out var adaylar) || adaylar.Count != 1)
            {
                continue;
            }

            var aday = adaylar[0];

            // A draft with a single candidate is still skipped if any other draft also wants that
            // ledger row. For example, two drafts of 100.00 and 100.03 on the same day both see
            // one row of 100.02, so neither is matched.
            if (aday2den[Anahtar(aday)] != 1)
            {
                continue;
            }

            Isaretle(kullanildi, aday);
            islenmis.Add(taslak.Uuid);
            eslesmeler.Add(new Eslesme(taslak.Uuid, aday.CariKod, aday.Seri, aday.Sira, "tarih+tutar"));
        }

        return (islenmis, eslesmeler);
    }

    /// <summary>
    /// The key trims account code and series; a null series becomes an empty string so the key
    /// stays comparable.
    /// </summary>
    private static (string CariKod, string Seri, int Sira) Anahtar(DefterFaturasi d) =>
        (d.CariKod.Trim(), d.Seri?.Trim() ?? "", d.Sira);

    private static bool Kullanildi(
        HashSet<(string CariKod, string Seri, int Sira)> kullanildi,
        DefterFaturasi d) => kullanildi.Contains(Anahtar(d));

    private static void Isaretle(
        HashSet<(string CariKod, string Seri, int Sira)> kullanildi,
        DefterFaturasi d) => kullanildi.Add(Anahtar(d));
}
