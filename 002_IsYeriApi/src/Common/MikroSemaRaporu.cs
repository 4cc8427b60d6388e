namespace IsYeriApi.Common;

/// <summary>Bir Mikro'da eksik olduğu bulunan tek bir nesne.</summary>
/// <param name="Kolon">null ise EKSİK OLAN KENDİSİ nesnedir (tablo/görünüm hiç yok); dolu ise
/// o nesnenin içindeki kolon eksiktir.</param>
public sealed record MikroEksigi(string Nesne, string? Kolon, string[] Moduller, bool Yazma);

/// <summary>Bir Mikro denetiminin çıktısı.
/// <para><see cref="Eksikler"/> okuma ve yazma eksiklerini birlikte taşır. <see cref="KirikYazmaYuzeyleri"/>
/// ise kayıt penceresindeki yazma yüzeyleri ile eksik nesneleri kesiştirir.</para></summary>
public sealed record MikroSemaRaporu(
    IReadOnlyList<MikroEksigi> Eksikler, IReadOnlyList<string> EtkilenenModuller,
    int DenetlenenNesne, int DenetlenenKolon)
{
    public bool Temiz => Eksikler.Count == 0;

    public IReadOnlyList<string> UyariSatirlari()
    {
        var ciktilar = new List<string>();
        // Whole missing objects come first, and each one gets its own line.
        foreach (var e in Eksikler.Where(e => e.Kolon is null))
            ciktilar.Add($"Mikro'da {e.Nesne} YOK — etkilenen modüller: {string.Join(", ", e.Moduller)}. "
                + (e.Yazma ? "Bu tabloya YAZAN bir yol var; ilgili modül kapatılmalı."
                           : "İlgili ekranlar boş gelir."));
        // Missing columns are grouped per object, so a table with many gaps produces one line with
        // modules merged and without duplicates.
        foreach (var grup in Eksikler.Where(e => e.Kolon is not null).GroupBy(e => e.Nesne, StringComparer.Ordinal))
        {
            // Ordinal sorting keeps the output stable between runs, and only the first 8 columns
            // are listed, followed by "…".
            var kolonlar = grup.Select(e => e.Kolon!).OrderBy(k => k, StringComparer.Ordinal).ToArray();
            var moduller = grup.SelectMany(e => e.Moduller).Distinct(StringComparer.Ordinal)
                .OrderBy(m => m, StringComparer.Ordinal);
            ciktilar.Add($"Mikro'da {grup.Key} tablosunda {kolonlar.Length} kolon YOK " +
                $"({string.Join(", ", kolonlar.Take(8))}{(kolonlar.Length > 8 ? ", …" : "")}) — " +
                $"etkilenen modüller: {string.Join(", ", moduller)}. Bu yollar yazma sırasında hata verir.");
        }
        // Eksik nesne bir YAZMA konusu olduğunda, hangi yüzeyin açılmaması gerektiğini de
        // söyle.
        foreach (var (Kayit, Tus) in KirikYazmaYuzeyleri)
            ciktilar.Add($"⚠ {Kayit} bu Mikro şemasıyla ÇALIŞMAZ — `{Tus}` AÇILMAMALI " +
                "(zaten varsayılan kapalı). Açılırsa kullanıcı formu doldurur ve kayıt " +
                "onaydan sonra hata verir.");
        // If nothing is missing, the list is empty.
        return ciktilar;
    }

    /// <summary>Kayıt formunda tuşla açılan yazma yüzeyleri ile imzasında EKSİK nesnenin
    /// geçtiği olanlar — yani şu an kırık olanlar.</summary>
    public IReadOnlyList<(string Kayit, string Tus)> KirikYazmaYuzeyleri =>
        Eksikler.SelectMany(e => MikroSemaKatalogu.YazmaYuzeyleri
                .Where(y => y.Nesne.Equals(e.Nesne, StringComparison.OrdinalIgnoreCase))
                .Select(y => (y.Kayit, y.Tus)))
            .Distinct()
            .OrderBy(y => y.Kayit, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// At most 10 items are named. With 13 missing, the text ends with " (+3 daha)". A missing
    /// column is shown as Object.Column.
    /// </summary>
    public string Ozet() => Temiz
        ? $"Mikro şeması uyumlu ({DenetlenenNesne} nesne, {DenetlenenKolon} kolon denetlendi)"
        : $"Mikro şemasında {Eksikler.Count} eksik: " +
          $"{string.Join("; ", Eksikler.Take(10).Select(e => e.Kolon is null ? e.Nesne : $"{e.Nesne}.{e.Kolon}"))}" +
          $"{(Eksikler.Count > 10 ? $" (+{Eksikler.Count - 10} daha)" : "")}";
}
