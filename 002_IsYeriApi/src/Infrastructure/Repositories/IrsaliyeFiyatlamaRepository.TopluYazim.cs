/*
 * Runs the SQL steps of invoice pricing inside a caller-supplied SqlTransaction. KomutKur builds
 * every command: it binds it to the transaction, adds each distinct parameter name once and
 * rejects commands over SqlParametreSiniri. BatchCalistirAsync and AcilisCalistirAsync turn SQL
 * error 51000 and parameter-limit errors into GecersizIrsaliyeException, and GeriAlAsync rolls
 * back without hiding the original error. The static strings are SQL fragments that are composed
 * into each other: the document leg set is interpolated into the first-price snapshot insert,
 * which therefore needs an @fat parameter.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>
    /// SqlCommand kurar; (ad, değer) listesindeki parametreleri adıyla ekler. Aynı adla tekrar gelen parametre bir kez eklenir; parametre sayısı sınırı aşarsa komut bırakılır ve GecersizIrsaliyeException fırlatılır.
    /// </summary>
    private static SqlCommand KomutKur(SqlTransaction tx, string sql, List<(string Ad, object Deger)> prm)
    {
        // The command runs on the transaction's own connection, so every statement built here is
        // part of the same unit of work; the timeout is 60 seconds.
        SqlCommand cmd = new SqlCommand(sql, tx.Connection, tx) { CommandTimeout = 60 };
        HashSet<string> gorulen = new HashSet<string>();
        foreach ((string ad, object deger) in prm)
        {
            // HashSet.Add returns false for a name already seen, so the first value wins: for
            // [("@a", 1), ("@a", 2)] only @a = 1 is sent.
            if (!gorulen.Add(ad))
            {
                continue;
            }
            cmd.Parameters.AddWithValue(ad, deger);
        }
        // The count is taken after de-duplication, so it counts distinct names, not list entries.
        if (cmd.Parameters.Count > SqlParametreSiniri)
        {
            int adet = cmd.Parameters.Count;
            // The command is disposed here because the exception means no caller ever receives it
            // to dispose.
            cmd.Dispose();
            throw new GecersizIrsaliyeException(
                $"Fatura tek yazma adımına sığmayacak kadar çok kalem içeriyor " +
                $"({adet} SQL parametresi; sınır {SqlParametreSiniri}). Tek seferde en fazla {500} kalem yazılabilir.");
        }
        return cmd;
    }

    /// <summary>
    /// SQL Server'ın parametre sınırına çarptığını bildiren hatayı tanır.
    /// </summary>
    private static bool ParametreSiniriHatasi(SqlException ex)
    {
        // Which SqlException counts as a parameter-limit error is decided entirely by SqlHatalari.
        return SqlHatalari.ParametreSiniri(ex);
    }

    /// <summary>Parametreli tek SQL'i çalıştırır; 51000 numaralı hatayı ve parametre sınırı hatasını GecersizIrsaliyeException olarak yükseltir.</summary>
    private static async Task BatchCalistirAsync(SqlTransaction tx, string sql, List<(string Ad, object Deger)> prm)
    {
        using SqlCommand cmd = KomutKur(tx, sql, prm);
        // KomutKur runs before this try, so its own limit exception is thrown directly and is not
        // caught below.
        try
        {
            await cmd.ExecuteNonQueryAsync();
        }
        catch (SqlException ex) when (ex.Number == 51000)
        {
            // For error 51000 the server's message text is passed on unchanged as the validation
            // message.
            throw new GecersizIrsaliyeException(ex.Message);
        }
        catch (SqlException ex) when (ParametreSiniriHatasi(ex))
        {
            throw new GecersizIrsaliyeException(
                $"Fatura tek yazma adımına sığmayacak kadar çok kalem içeriyor (SQL {SqlParametreSiniri} parametre sınırı); " +
                $"tek seferde en fazla {500} kalem yazılabilir.");
        }
    }

    /// <summary>Fatura açılış SQL'ini çalıştırır ve dönen ilk satırdaki (sıra, tarih) çiftini verir.</summary>
    private static async Task<(long Sira, DateTime Tarih)> AcilisCalistirAsync(SqlTransaction tx, string sql, List<(string Ad, object Deger)> prm)
    {
        using SqlCommand cmd = KomutKur(tx, sql, prm);
        try
        {
            using SqlDataReader r = await cmd.ExecuteReaderAsync();
            // Reading stops if there is no row or the first column is NULL; both cases mean the
            // header could not be created.
            if (!await r.ReadAsync() || await r.IsDBNullAsync(0))
            {
                throw new GecersizIrsaliyeException("Fiyatlandırma başlığı kurulamadı.");
            }
            // Convert.ToInt64 accepts any numeric type in column 0, but column 1 is read with
            // GetDateTime and must be a non-null date value.
            return (Convert.ToInt64(r.GetValue(0)), r.GetDateTime(1));
        }
        catch (SqlException ex) when (ex.Number == 51000)
        {
            throw new GecersizIrsaliyeException(ex.Message);
        }
        catch (SqlException ex) when (ParametreSiniriHatasi(ex))
        {
            throw new GecersizIrsaliyeException(
                $"Fatura tek yazma adımına sığmayacak kadar çok kalem içeriyor (SQL {SqlParametreSiniri} parametre sınırı); " +
                $"tek seferde en fazla {500} kalem yazılabilir.");
        }
    }

    /// <summary>
    /// Bağlantı açıksa transaction'ı geri alır; geri alma sırasında oluşan hata yutulur.
    /// </summary>
    private static async Task GeriAlAsync(SqlTransaction tx)
    {
        try
        {
            // The property pattern also skips rollback when Connection is null, as it is for a
            // transaction that has already been committed or rolled back.
            if (tx.Connection is { State: ConnectionState.Open })
            {
                await tx.RollbackAsync();
            }
        }
        catch
        {
            // Rollback'in patlaması asıl hatayı örtmesin
        }
    }

    /// <summary>
    /// Holds the stock-line column names for unit price, quantity and the six discount fields.
    /// </summary>
    private static readonly string[] MikroLogAlanlari =
    {
        "sth_birimfiyat", "sth_miktar",
        "sth_iskonto1", "sth_iskonto2", "sth_iskonto3", "sth_iskonto4", "sth_iskonto5", "sth_iskonto6"
    };

    /// <summary>
    /// The shared ChaBase condition, applied with the alias cha.
    /// </summary>
    private static readonly string FaturaChaBase =
        ChaBase("cha");

    /// <summary>
    /// Adds satir_no = 0 so that only the document's header row matches.
    /// </summary>
    private static readonly string FaturaBaslikBase =
        FaturaChaBase + " AND cha.cha_satir_no = 0";

    /// <summary>
    /// A header filter written inline instead of through ChaBase.
    /// </summary>
    private static readonly string FaturaBaslikArsiv =
        "cha.cha_iptal = 0 AND cha.cha_evrak_tip = 63 AND cha.cha_cinsi IN (6, 8, 14, 15) AND cha.cha_satir_no = 0";

    /// <summary>
    /// ISNULL turns a NULL cha_MikroSpecial1 into an empty string, so rows with NULL are kept and
    /// only rows holding exactly 'EFR' are excluded.
    /// </summary>
    internal static readonly string FaturaBaslikFiltre =
        FaturaBaslikArsiv + " AND ISNULL(cha.cha_MikroSpecial1, N'') <> N'EFR'";

    private static readonly string FaturaBacakSetSql = $"""

        (SELECT bbacak.cha_Guid
           FROM dbo.CARI_HESAP_HAREKETLERI bcapa
           INNER JOIN dbo.CARI_HESAP_HAREKETLERI bbacak
                   ON  bbacak.cha_evrakno_seri = bcapa.cha_evrakno_seri
                   AND bbacak.cha_evrakno_sira = bcapa.cha_evrakno_sira
                   AND bbacak.cha_kod          = bcapa.cha_kod
                   AND bbacak.cha_tarihi      >= CAST(bcapa.cha_tarihi AS date)
                   AND bbacak.cha_tarihi       < DATEADD(day, 1, CAST(bcapa.cha_tarihi AS date))
                   AND {ChaBase("bbacak")}
          WHERE bcapa.cha_Guid = CAST(@fat AS uniqueidentifier)
            AND bcapa.cha_satir_no = 0 AND {ChaBase("bcapa")})
        """;

    /// <summary>
    /// Has the same shape as FaturaBacakSetSql, but uses inline conditions: the header side has no
    /// cha_cinsi restriction, and the leg side does.
    /// </summary>
    private static readonly string StoksuzBacakSetSql = """

        (SELECT sbacak.cha_Guid
           FROM dbo.CARI_HESAP_HAREKETLERI scapa
           INNER JOIN dbo.CARI_HESAP_HAREKETLERI sbacak
                   ON  sbacak.cha_evrakno_seri = scapa.cha_evrakno_seri
                   AND sbacak.cha_evrakno_sira = scapa.cha_evrakno_sira
                   AND sbacak.cha_kod          = scapa.cha_kod
                   AND sbacak.cha_tarihi      >= CAST(scapa.cha_tarihi AS date)
                   AND sbacak.cha_tarihi       < DATEADD(day, 1, CAST(scapa.cha_tarihi AS date))
                   AND sbacak.cha_iptal = 0 AND sbacak.cha_evrak_tip = 63
                   AND sbacak.cha_cinsi IN (6, 8, 14, 15)
          WHERE scapa.cha_Guid = CAST(@fat AS uniqueidentifier)
            AND scapa.cha_satir_no = 0 AND scapa.cha_iptal = 0 AND scapa.cha_evrak_tip = 63)
        """;

    /// <summary>
    /// Joins a stock line to the invoice row named in its sth_fat_uid, then to the satir_no 0
    /// header of that document on the same day. This lets a line attached to any leg reach the
    /// header.
    /// </summary>
    private static readonly string CapaJoinSql = $"""

        INNER JOIN dbo.CARI_HESAP_HAREKETLERI cha
                ON cha.cha_Guid = sth.sth_fat_uid AND {ChaBase("cha")}
        INNER JOIN dbo.CARI_HESAP_HAREKETLERI capa
                ON  capa.cha_evrakno_seri = cha.cha_evrakno_seri
                AND capa.cha_evrakno_sira = cha.cha_evrakno_sira
                AND capa.cha_kod          = cha.cha_kod
                AND capa.cha_tarihi      >= CAST(cha.cha_tarihi AS date)
                AND capa.cha_tarihi       < DATEADD(day, 1, CAST(cha.cha_tarihi AS date))
                AND capa.cha_satir_no = 0 AND {ChaBase("capa")}
        """;

    /// <summary>
    /// A one-character string holding control character U+0001.
    /// </summary>
    private static readonly string BakiyeAyrac = '\u0001'.ToString();

    private static readonly string IlkFiyatYakalaSql = $"""

        INSERT INTO dbo.APP_FATURA_ILK_FIYAT
            (sth_guid, fatura_guid, seri, sira, tarih, cari_kod, stok_kod, miktar, birim_fiyat,
             isk1_yuzde, isk2_yuzde, isk3_yuzde, isk1_tutar, isk2_tutar, isk3_tutar, kaynak)
        SELECT sth.sth_Guid, sth.sth_fat_uid,
               leg.cha_evrakno_seri, leg.cha_evrakno_sira, CAST(leg.cha_tarihi AS date), leg.cha_kod,
               sth.sth_stok_kod, sth.sth_miktar, sth.sth_birimfiyat,
               ISNULL(ROUND(ISNULL(sth.sth_iskonto1,0) / NULLIF(ROUND(sth.sth_birimfiyat * sth.sth_miktar, 2), 0) * 100.0, 4), 0),
               ISNULL(ROUND(ISNULL(sth.sth_iskonto2,0) / NULLIF(ROUND(sth.sth_birimfiyat * sth.sth_miktar, 2) - ISNULL(sth.sth_iskonto1,0), 0) * 100.0, 4), 0),
               ISNULL(ROUND(ISNULL(sth.sth_iskonto3,0) / NULLIF(ROUND(sth.sth_birimfiyat * sth.sth_miktar, 2) - ISNULL(sth.sth_iskonto1,0) - ISNULL(sth.sth_iskonto2,0), 0) * 100.0, 4), 0),
               -- TUTAR: Mikro'nun kendi degeri, TURETME YOK. Karsilastirmanin asil dayanagi bu;
               -- yuzde kolonlari gosterim/legacy icin duruyor.
               ISNULL(sth.sth_iskonto1, 0), ISNULL(sth.sth_iskonto2, 0), ISNULL(sth.sth_iskonto3, 0),
               'fiyatla'
        FROM dbo.STOK_HAREKETLERI sth
        INNER JOIN dbo.CARI_HESAP_HAREKETLERI leg ON leg.cha_Guid = sth.sth_fat_uid
        WHERE sth.sth_fat_uid IN {FaturaBacakSetSql} AND sth.sth_iptal = 0
          AND NOT EXISTS (SELECT 1 FROM dbo.APP_FATURA_ILK_FIYAT i WITH (UPDLOCK, HOLDLOCK)
                          WHERE i.sth_guid = sth.sth_Guid)
          AND NOT EXISTS (SELECT 1
                      FROM dbo.APP_IRSALIYE_FIYAT_SATIR s2
                      INNER JOIN dbo.APP_IRSALIYE_FIYATLAMA f2 ON f2.id = s2.fiyatlama_id
                      WHERE s2.sth_guid = sth.sth_Guid AND f2.gonderim_t IS NOT NULL);
        """;

    /// <summary>
    /// Identifies one invoice: its GUID, series and number, cari code and date, plus the Efr flag
    /// and Srmrk value.
    /// </summary>
    private sealed record Belge(
        Guid   FaturaGuid,
        string Seri,
        int    Sira,
        string Cari,
        DateTime Tarih,
        bool   Efr,
        string Srmrk);

    private sealed partial record MikroSatir(
        Guid   SthGuid,
        int    SatirNo,
        string Stok,
        string StokIsim,
        string BirimAdi,
        decimal Miktar,
        decimal BFiyat,
        decimal[] IskTutar,
        int    Vpntr,
        bool   Kilitli,
        bool   Siparisten,
        string? TeklifSeri,
        int?   TeklifSira,
        decimal BirimMaliyet,
        string? MikroLastupAdi = null,
        DateTime? MikroLastupT = null,
        int TevkifatTuru = 0);
}
