using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IsYeriApi.Common;

/// <summary>
/// Teklif (sipariş) satırı ↔ fatura satırı bağlama kuralları. Doğrulanmış sipariş satırı modeli üzerinden çalışır.
///
/// <para>Tarih kuralı: e-Fatura'da <c>sip_tarihi &lt;= ft_tarihi</c>; bağlanan teklif faturanın tarihinden önce
/// (veya aynı gün) açılmış olmalıdır.</para>
/// </summary>
public static class TeklifBaglamaKurali
{
    public const int Azami = 30;

    public const int ElenenAdAzami = 3;

    /// <summary>
    /// Teklifin tarihi faturanın tarihinden ÖNCE veya AYNI GÜN mü.
    /// </summary>
    public static bool TarihUygun(DateTime teklifTarihi, DateTime faturaTarihi)
        => teklifTarihi.Date <= faturaTarihi.Date;

    public const string BosGuid = "00000000-0000-0000-0000-000000000000";

    /// <summary>Bir teklif satırının faturadan bekleyen miktarı.</summary>
    public static decimal Kalan(decimal miktar, decimal teslim) => miktar - teslim;

    /// <summary>
    /// Bekleyen miktar fatura satırının miktarını 0,0001 toleransla karşılıyorsa yeterli sayılır.
    /// </summary>
    public static bool Yeterli(decimal miktar, decimal teslim, decimal satirMiktari)
        => Kalan(miktar, teslim) + 0.0001m >= satirMiktari;

    /// <summary>
    /// Doğrulanmış teklif satırı modeli.
    /// </summary>
    public sealed record SipSatiri(
        string Cari, string Stok, string Srmrk, decimal Miktar, decimal Teslim,
        bool Onayli, bool Kapali, bool Iptal, DateTime Tarih);

    /// <summary>
    /// Bir teklif satırının bu fatura satırına (cari+stok+SRMRK+tarih) bağlanabilir olup olmadığını
    /// döndürür: bağlanamazsa sebebini, bağlanabilirse null. Sorumluluk merkezi yalnız iki tarafta da
    /// doluysa karşılaştırılır; faturanın tarihinden sonra açılmış teklife bağlanılamaz (bkz. <see cref="TarihUygun"/>).
    /// </summary>
    public static string Hata(SipSatiri s, string cari, string stok, string srmrk, DateTime faturaTarihi)
    {
        // The checks run in a fixed order and the first failing one decides the message;
        // reordering changes what the user sees.
        if (s.Iptal) return "Teklif satırı iptal edilmiş.";
        if (!Esit(s.Cari, cari)) return "Teklif satırı bu cariye ait değil.";
        if (!Esit(s.Stok, stok)) return "Teklif satırı farklı bir ürüne ait.";
        // The responsibility centre is compared only when both sides are non-empty; an empty value
        // on either side matches any. Both strings must be non-null here, unlike the other fields,
        // which go through Esit.
        if (srmrk.Length > 0 && s.Srmrk.Length > 0 && !Esit(s.Srmrk, srmrk)) return "Teklif satırı bu müşterinin (sorumluluk merkezi) teklifi değil.";
        if (!s.Onayli) return "Teklif satırı onaylı değil.";
        if (s.Kapali) return "Teklif satırı kapatılmış.";
        // A fully or over-delivered line (teslim >= miktar) cannot be linked, even though Yeterli
        // would still add its 0.0001 tolerance.
        if (Kalan(s.Miktar, s.Teslim) <= 0) return "Teklif satırının bekleyen miktarı kalmamış.";
        // The date check comes last, so a line failing on any earlier rule reports that reason
        // instead.
        if (!TarihUygun(s.Tarih, faturaTarihi))
            return $"Teklifin tarihi ({Gun(s.Tarih)}) faturanın tarihinden ({Gun(faturaTarihi)}) sonra: e-Fatura'da "
                 + "sipariş tarihi belge tarihinden ileri olamaz, GİB reddeder. Teklifin tarihini Mikro'da düzeltmeden bağlanamaz.";
        return null;
    }

    /// <summary>
    /// Teklifin okunabilir no'su: seri doluysa "Seri-Sıra", değilse yalnız sıra.
    /// </summary>
    public static string TeklifNo(string seri, int sira)
        => string.IsNullOrWhiteSpace(seri)
            ? sira.ToString(CultureInfo.InvariantCulture)
            : seri.Trim() + "-" + sira.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Faturanın tarihinden sonra açıldığı için listelenmeyen teklifler için kullanıcıya gösterilecek açıklama.
    /// <paramref name="toplam"/> 0 veya altındaysa null döner.
    /// </summary>
    public static string ElenenAciklamasi(IReadOnlyList<ElenenTeklif> adlar, int toplam, DateTime faturaTarihi)
    {
        if (toplam <= 0) return null;
        var fatura = Gun(faturaTarihi);
        var ornek = string.Join(", ", adlar.Select(a => $"{TeklifNo(a.Seri, a.Sira)} ({Gun(a.Tarih)})"));
        // For example, toplam 5 with 3 names shown gives fazla 2.
        var fazla = toplam - adlar.Count;
        // The " and N more" tail is added only when at least one example is listed, so an empty
        // list with a positive total gives just the count.
        if (fazla > 0 && adlar.Count > 0) ornek += $" ve {fazla} teklif daha";
        // The singular wording is used only when exactly one offer was dropped and it is the one
        // shown.
        if (toplam == 1 && adlar.Count == 1)
            return $"{ornek} teklifi faturanın tarihinden ({fatura}) sonra açıldığı için listelenmedi: "
                 + "e-Fatura'da sipariş tarihi belge tarihinden ileri olamaz. Teklifin tarihini Mikro'da düzeltin.";
        return $"{toplam} teklif faturanın tarihinden ({fatura}) sonra açıldığı için listelenmedi{(ornek.Length > 0 ? ": " + ornek : string.Empty)}. "
             + "e-Fatura'da sipariş tarihi belge tarihinden ileri olamaz; tarihleri Mikro'da düzeltin.";
    }

    /// <summary>Elenen tek bir teklifin açıklamada gösterilen hali — okunabilir No + tarih.</summary>
    public sealed record ElenenTeklif(string Seri, int Sira, DateTime Tarih);

    /// <summary>
    /// Invariant culture keeps the day.month.year text the same whatever culture the server runs
    /// under.
    /// </summary>
    private static string Gun(DateTime t) => t.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null is treated as empty, and surrounding spaces and letter case are ignored, so " abc"
    /// equals "ABC".
    /// </summary>
    private static bool Esit(string a, string b) => string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
}
