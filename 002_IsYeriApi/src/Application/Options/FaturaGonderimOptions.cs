/*
 * Turns the FaturaGonderim section into a FaturaSeriKapsami: the series open for invoice sending,
 * an optional reason sending is off, and a branch-to-series mapping. Oku returns the Tekno scope
 * when there is no configuration; otherwise Coz checks the series list first and the SubeSeri
 * mapping second. No check throws. A series error returns a scope with an empty list and a
 * "KAPALI" message. A SubeSeri error keeps the series but carries the message and no mapping.
 */
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Application.Options;

using Common = IsYeriApi.Common;

public static class FaturaGonderimOptions
{
    public const string SectionName = "FaturaGonderim";
    public const string SerilerAnahtari = "Seriler";
    public const string SubeSeriAnahtari = "SubeSeri";

    /// Yapılandırma yoksa Lorrelin varsayılanı geçerlidir; yoksa FaturaGonderim bölümü çözülür.
    public static Common.FaturaSeriKapsami Oku(IConfiguration? yapilandirma) =>
        yapilandirma is null
            ? Common.FaturaSeriKapsami.Tekno
            : Coz(Common.AyarBolumu.Ac(yapilandirma, SectionName));

    /// FaturaGonderim bölümünden serileri ve şube eşlemesini çözer; geçersiz değer gönderimi kapatır.
    public static Common.FaturaSeriKapsami Coz(Common.AyarBolumu bolum)
    {
        var anahtar = bolum.AnahtarYolu(SerilerAnahtari);
        // The Lorrelin templates are the fallback series for this key.
        var serilerDizi = bolum.MetinListesi(SerilerAnahtari, Common.FaturaSeriKapsami.Tekno.Sablonlar);
        // An empty series list turns sending off, with a message naming the full key.
        if (serilerDizi.Length == 0)
            return new Common.FaturaSeriKapsami([], $"Uygulamadan fatura gönderimi KAPALI: gönderime açık fatura serileri ayarlanmamış ({anahtar}).", null);
        // Every invalid entry goes into the message, not only the first.
        var gecersizler = serilerDizi.Where(s => !Common.FaturaSeriKapsami.GecerliMi(s)).ToArray();
        if (gecersizler.Length > 0)
            return new Common.FaturaSeriKapsami([],
                $"Uygulamadan fatura gönderimi KAPALI: {anahtar} geçersiz ({string.Join(", ", gecersizler)}). " +
                $"Her seri 3 karakter önek + {{YY}} (ya da iki haneli yıl) olmalı — GİB " +
                "numarası seriden türetiliyor.", null);
        // The branch mapping is read only after all series have passed.
        var subeAyarı = SubeSeriOku(bolum);
        if (subeAyarı.Hata is not null)
            return new Common.FaturaSeriKapsami(serilerDizi, $"Uygulamadan fatura gönderimi KAPALI: {subeAyarı.Hata}", null);
        return new Common.FaturaSeriKapsami(serilerDizi, null, subeAyarı.Eslemesi);
    }

    /// Bölüm yazılmamışsa varsayılan eşleme döner; yazılmışsa geçerli olmalı: bozuk eşleme gönderimi kapatır.
    private static (Common.FaturaSubeSeriEslemesi? Eslemesi, string? Hata) SubeSeriOku(Common.AyarBolumu bolum)
    {
        var anahtar = bolum.AnahtarYolu(SubeSeriAnahtari);
        var kurallar = bolum.NesneOgeleri(SubeSeriAnahtari);
        // A missing section gives the Lorrelin mapping only when the section's defaults apply.
        // Otherwise there is no mapping.
        if (kurallar is null)
            return (bolum.VarsayilanGecerli ? Common.FaturaSubeSeriEslemesi.Tekno : Common.FaturaSubeSeriEslemesi.Yok, null);
        // A present but empty result means either nothing written, giving no mapping, or a value
        // written that is not an object array, which is rejected.
        if (kurallar.Count == 0)
        {
            if (!bolum.DoluYazilmis(SubeSeriAnahtari))
                return (Common.FaturaSubeSeriEslemesi.Yok, null);
            return (null, $"{anahtar} geçersiz: nesne dizisi olmalı.");
        }
        var liste = new List<Common.FaturaSubeSerisi>();
        // Branch ids must be unique; templates are compared case-insensitively, so "ABC{YY}" and
        // "abc{yy}" clash.
        var gorulenIdler = new HashSet<int>();
        var gorulenSeriler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kural in kurallar)
        {
            // The text is trimmed and parsed with the invariant culture: " 3 " gives 3, while "-1"
            // or "x" ends reading with an error.
            var subeMetni = kural["Sube"]?.Trim();
            if (!int.TryParse(subeMetni, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var subeId) || subeId < 0)
                return (null, $"{anahtar} geçersiz: Sube tam sayı olmalı (bulunan: '{subeMetni}').");
            if (!gorulenIdler.Add(subeId))
                return (null, $"{anahtar} geçersiz: {subeId} numaralı şube iki kez yazılmış.");
            // Blank values become null; a branch needs at least one of the two templates.
            var eFatura = Bosa(kural["EFatura"]);
            var eArsiv = Bosa(kural["EArsiv"]);
            if (eFatura is null && eArsiv is null)
                return (null, $"{anahtar} geçersiz: {subeId} numaralı şubede EFatura ya da EArsiv şablonu yok.");
            // Null templates are skipped. Each template is checked for format and for uniqueness
            // across all branches, so one branch using the same template for both kinds is
            // rejected too.
            foreach (var sablon in new[] { eFatura, eArsiv }.OfType<string>())
            {
                if (!Common.FaturaSeriKapsami.GecerliMi(sablon))
                    return (null, $"{anahtar} geçersiz: '{sablon}' (şube {subeId}) — her şablon 3 karakter önek + {{YY}} (ya da iki haneli yıl) olmalı.");
                if (!gorulenSeriler.Add(sablon))
                    return (null, $"{anahtar} geçersiz: '{sablon}' birden fazla yerde yazılmış.");
            }
            // Ad is optional and stored as null when blank.
            liste.Add(new Common.FaturaSubeSerisi(subeId, Bosa(kural["Ad"]), eFatura, eArsiv));
        }
        // Reached only when no rule failed; the first failure above discards the partial list.
        return (new Common.FaturaSubeSeriEslemesi(liste), null);
    }

    /// <summary>
    /// Trims a non-blank value; blank or whitespace gives null.
    /// </summary>
    private static string? Bosa(string? deger) => string.IsNullOrWhiteSpace(deger) ? null : deger.Trim();
}
