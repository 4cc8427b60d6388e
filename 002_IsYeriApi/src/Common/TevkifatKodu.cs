using System.Collections.Generic;

namespace IsYeriApi.Common;

/// <summary>
/// Mikro'nun sayısal tevkifat türünden (<c>sth_Tevkifat_turu</c>) e-Fatura'daki tevkifat koduna,
/// oranına, açıklamasına ve KDVGUT referansına eşleme.
/// </summary>
public static class TevkifatKodu
{
    /// <summary>
    /// Returns null both for a null type and for any type missing from the table, including 0.
    /// </summary>
    public static Bilgi Coz(int? turu)
    {
        return turu is { } t && Eslesme.TryGetValue(t, out var bilgi) ? bilgi : null;
    }

    /// <summary>
    /// Tevkifat türü → kod bilgisi eşleme tablosu.
    /// </summary>
    private static readonly Dictionary<int, Bilgi> Eslesme = new()
    {
        [9]  = new Bilgi("616", 50m, "DİĞER HİZMETLER", @"KDVGUT-(I/C-2.1.3.2.13)"),
        [10] = new Bilgi("618", 70m, "HURDA METALDEN ELDE EDİLENLER DIŞINDAKİ BAKIR, ÇİNKO, DEMİR ÇELİK, ALÜMİNYUM VE KURŞUN KÜLÇE TESLİMİ", @"KDVGUT-(I/C-2.1.3.3.1)"),
    };
    /// <summary>
    /// Only types 9 and 10 have code details here, while TevkifatOrani also knows type 8; a type-8
    /// line has a rate but no code.
    /// </summary>
    public sealed record Bilgi(string Kod, decimal Oran, string Aciklama, string TebligRef)
    {
        /// <summary>Kod, açıklama ve tebliğ referansından oluşan sebep metni.</summary>
        public string SebepMetni => $"{Kod}-{Aciklama} [{TebligRef}]";

        /// <summary>Özet satırı etiketi.</summary>
        public string OzetEtiketi => $"KDV Tevkifatı [{Kod}] (%{Oran:0.##})";
    }
}
