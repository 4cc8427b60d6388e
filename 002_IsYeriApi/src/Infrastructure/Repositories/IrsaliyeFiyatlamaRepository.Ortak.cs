using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>Parçaların ortak alanları, sabitleri ve küçük yardımcıları.</summary>
public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    private readonly SqlConnectionFactory _factory;
    private readonly ILogger<IrsaliyeFiyatlamaRepository> _logger;

    public IrsaliyeFiyatlamaRepository(SqlConnectionFactory factory, ILogger<IrsaliyeFiyatlamaRepository> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    private const string BosGuid = "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// Seconds: a Mikro stamp this close to the app's send time is the app's own write; also the
    /// timeout of the bulk reads.
    /// </summary>
    private const int AppDamgaToleransSn = 120;

    /// <summary>SQL Server's limit on parameters in one request.</summary>
    private const int SqlParametreSiniri = 2100;

    /// <summary>Percent scale; also the row cap of the candidate list.</summary>
    private const int SabitParametrePayi = 100;

    /// <summary>Lines per write batch, keeping each batch under the parameter limit.</summary>
    private const int ParcaSatir = 80;

    /// <summary>Log detail of a line's first price (see FiyatDetay); not a real change.</summary>
    private const string IlkFiyatOneki = "ilk fiyat:";

    private static string IskYuzde1Sql => IskontoKademe.StokHareketYuzdeSql(0);
    private static string IskYuzde2Sql => IskontoKademe.StokHareketYuzdeSql(1);
    private static string IskYuzde3Sql => IskontoKademe.StokHareketYuzdeSql(2);

    /// <summary>Live stock-invoice legs (evrak tipi 63, cinsi 6) under the alias.</summary>
    private static string ChaBase(string a) =>
        $"{a}.cha_iptal = 0 AND {a}.cha_evrak_tip = 63 AND {a}.cha_cinsi = 6";

    // SQL fragments are properties, not static fields: field initializers of partial pieces run
    // in no fixed order, and these read FaturaBacakSetSql and StoksuzBacakSetSql from another piece.

    /// <summary>Stock-less invoice kinds (expense and service), listed with kind 6 in the archive.</summary>
    private static string StoksuzCinsSql => "8, 14, 15";

    private static string StoksuzSel => "CASE WHEN cha.cha_cinsi <> 6 THEN 1 ELSE 0 END AS stoksuz";

    /// <summary>Aggregate over the legs of a stock-less invoice (alias sb).</summary>
    private static string StoksuzBacakAgg(string agg) =>
        $"(SELECT {agg} FROM dbo.CARI_HESAP_HAREKETLERI sb WHERE sb.cha_Guid IN {StoksuzBacakSetSql})";

    /// <summary>A leg that is live and not yet sent (no EFR mark).</summary>
    private static string GonderilmemisKosul =>
        "cha.cha_iptal = 0 AND ISNULL(cha.cha_MikroSpecial1, N'') <> N'EFR'";

    /// <summary>
    /// For an unaliased STOK_HAREKETLERI update: the line is not locked and no leg of the invoice
    /// is marked EFR.
    /// </summary>
    private static string YazilabilirKosul => $@"ISNULL(sth_kilitli, 0) = 0
              AND NOT EXISTS (SELECT 1 FROM dbo.CARI_HESAP_HAREKETLERI ycha
                               WHERE ycha.cha_Guid IN {FaturaBacakSetSql}
                                 AND ISNULL(ycha.cha_MikroSpecial1, N'') = N'EFR')";

    /// <summary>Lines the app has not priced yet (no app price row for the line).</summary>
    private static string AppYazmadiKosul =>
        "NOT EXISTS (SELECT 1 FROM dbo.APP_IRSALIYE_FIYAT_SATIR ay WHERE ay.sth_guid = sth.sth_Guid)";

    /// <summary>Documents sent by @kid on the Turkish day @gun (send times are stored as UTC).</summary>
    private static string OnaylarimKosul =>
        "f.gonderen_id = @kid AND f.gonderim_t IS NOT NULL AND CAST(DATEADD(hour, 3, f.gonderim_t) AS date) = @gun";

    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static decimal R3(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
    private static decimal R4(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

    private static decimal? NullDec(object deger) => deger is null or DBNull ? null : Convert.ToDecimal(deger);

    /// <summary>Trimmed text; NULL and blank both read as null.</summary>
    private static string? MetinOku(string kolon, SqlDataReader r) =>
        r[kolon] is string s && s.Trim() is { Length: > 0 } t ? t : r[kolon] is null or DBNull ? null : r[kolon].ToString();

    private static string? MetinOku(SqlDataReader r, string kolon) => MetinOku(kolon, r);

    private static decimal OndalikOku(string kolon, SqlDataReader r) => NullDec(r[kolon]) ?? 0m;

    private static decimal? OndalikOkuNull(string kolon, SqlDataReader r) => NullDec(r[kolon]);

    /// <summary>Binds @fat, the header GUID that the leg-set SQL refers to.</summary>
    private static void FatEkle(SqlCommand cmd, Belge belge) =>
        cmd.Parameters.Add("@fat", SqlDbType.UniqueIdentifier).Value = belge.FaturaGuid;

    /// <summary>A restricted user passes only when the document's salesperson is one of their codes.</summary>
    internal static void ScopeKontrol(bool tamErisim, string? temsilciKodlari, string? plasiyer)
    {
        if (tamErisim) return;
        var kodlar = string.IsNullOrWhiteSpace(temsilciKodlari)
            ? new List<string>()
            : temsilciKodlari.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        if (kodlar.Count == 0 || !kodlar.Contains((plasiyer ?? "").Trim(), DbCollation.TurkishCiAi))
            throw new YetkiYokException("Bu fatura sizin kapsamınızda değil.");
    }

    /// <summary>
    /// Stored discount amounts as the first three tiered percentages, against the rounded gross.
    /// </summary>
    private static (decimal, decimal, decimal) Isk123Yuzde(decimal bfiyat, decimal miktar, IReadOnlyList<decimal> iskTutar)
    {
        var y = IskontoKademe.Yuzdeler(R2(bfiyat * miktar), iskTutar, 3);
        return (y[0], y[1], y[2]);
    }

    /// <summary>
    /// Line amounts from price, quantity, tiered discount percentages and the VAT percentage:
    /// gross (rounded to 2), six discount amounts, net and VAT, both left unrounded.
    /// </summary>
    private static (decimal Tutar, decimal[] Iskonto, decimal Net, decimal Kdv) SatirHesapla(
        decimal bfiyat, decimal miktar, IReadOnlyList<decimal> oranlar, decimal kdvYuzde)
    {
        var tutar = R2(bfiyat * miktar);
        var isk = new decimal[6];
        var kalan = tutar;
        for (int i = 0; i < 6; i++)
        {
            var oran = i < oranlar.Count && oranlar[i] > 0m ? oranlar[i] : 0m;
            var kesinti = Math.Min(kalan * oran / 100m, kalan);
            isk[i] = kesinti;
            kalan -= kesinti;
        }
        var net = Math.Max(tutar - isk.Sum(), 0m);
        return (tutar, isk, net, net * kdvYuzde / 100m);
    }

    /// <summary>
    /// The app writes three discount tiers and overwrites all six columns, so a line carrying a
    /// 4th-6th discount is refused instead of losing it.
    /// </summary>
    private static void EkIskontoKontrol(IEnumerable<MikroSatir> satirlar)
    {
        var ekli = satirlar.Where(m => m.IskTutar.Skip(3).Any(t => t != 0m)).Select(m => m.Stok).ToList();
        if (ekli.Count > 0)
            throw new GecersizIrsaliyeException(
                $"Faturada 4.-6. iskontolu kalem var ({string.Join(", ", ekli.Take(3))}); bu kalemler Mikro'da fiyatlanmalı.");
    }

    /// <summary>
    /// True when the Mikro stamp lies within AppDamgaToleransSn of the app's send time, i.e. the
    /// change was the app's own write.
    /// </summary>
    private static bool MikroDamgasiAppinMi(DateTime? mikroT, DateTime? gonderimT)
    {
        if (mikroT is not { } m || gonderimT is not { } g) return false;
        // Mikro stamps are Turkish local time, which is UTC+3 all year.
        var yerel = g.Kind == DateTimeKind.Utc ? g.AddHours(3) : g;
        return Math.Abs((m - yerel).TotalSeconds) <= AppDamgaToleransSn;
    }
}
