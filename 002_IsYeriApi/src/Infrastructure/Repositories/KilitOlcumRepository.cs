/*
 * Measures whether ordinary reads are currently held up by locks, and looks for sleeping sessions
 * that keep a transaction open. OlcAsync runs one batch. The batch first times NOLOCK counts over
 * four tables as a baseline. It then repeats the reads under a lock timeout, stopping at the first
 * table that times out. If a read timed out, it also describes a candidate session. The batch's
 * single result row becomes a KilitOlcumu. A second method checks VIEW SERVER STATE and returns
 * the oldest sleeping open transaction whose program name matches a fixed LIKE pattern. Both
 * methods open their own connection per call and map SqlException to an Olculemedi result.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public class KilitOlcumRepository : IKilitOlcumRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    /// <summary>
    /// The batch sets LOCK_TIMEOUT 3000 as a literal rather than from this constant; EsikMs exposes
    /// this value to callers.
    /// </summary>
    private const int KilitEsigiMs = 3000;

    private const string Sql = @"
SET NOCOUNT ON;

DECLARE @t0 DATETIME2(7), @nolockMs INT = 0, @nolocksuzMs INT = 0,
        @bloklandi BIT = 0, @tablo NVARCHAR(60) = NULL, @bloklayan NVARCHAR(400) = NULL,
        @a INT, @b INT, @c INT, @d INT;

-- 1) TABAN: NOLOCK'lu. Kilitten etkilenmez; ""tarama kendisi ne kadar sürüyor""u ölçer.
--    Karar ölçütü DEĞİL (onu 1222 verir), teşhis bağlamı: raporu okuyan kişi ""NOLOCK'lu
--    14 ms"" görünce sunucu yükü aramaz, kilidi arar.
SET @t0 = SYSDATETIME();
SELECT @a = COUNT(*) FROM dbo.CARI_HESAP_HAREKETLERI  WITH (NOLOCK) WHERE cha_iptal = 0;
SELECT @b = COUNT(*) FROM dbo.STOK_HAREKETLERI       WITH (NOLOCK) WHERE sth_evraktip = 1;
SELECT @c = COUNT(*) FROM dbo.E_FATURA_ISLEMLERI     WITH (NOLOCK) WHERE efi_iptal = 0;
SELECT @d = COUNT(*) FROM dbo.E_IRSALIYE_DETAYLARI   WITH (NOLOCK) WHERE eir_evrak_tip = 1;
SET @nolockMs = DATEDIFF(MILLISECOND, @t0, SYSDATETIME());

-- 2) GERÇEK SORU: aynı okuma NOLOCK'suz geçebiliyor mu. İlk takılan tabloda durulur —
--    ikincisini de denemek ölçümü uzatır, cevabı değiştirmez.
SET LOCK_TIMEOUT 3000;
SET @t0 = SYSDATETIME();

BEGIN TRY
    SELECT @a = COUNT(*) FROM dbo.CARI_HESAP_HAREKETLERI WHERE cha_iptal = 0;
END TRY
BEGIN CATCH
    IF ERROR_NUMBER() = 1222
    BEGIN
        SET @bloklandi = 1;
        SET @tablo = N'CARI_HESAP_HAREKETLERI';
    END
    ELSE THROW;
END CATCH

IF @bloklandi = 0
BEGIN
    BEGIN TRY
        SELECT @b = COUNT(*) FROM dbo.STOK_HAREKETLERI WHERE sth_evraktip = 1;
    END TRY
    BEGIN CATCH
        IF ERROR_NUMBER() = 1222
        BEGIN
            SET @bloklandi = 1;
            SET @tablo = N'STOK_HAREKETLERI';
        END
        ELSE THROW;
    END CATCH
END

-- E-BELGE TABLOLARI (11.09.2026 eklendi). Bunlar YOKKEN canlida 48 dakikalik bir kilit
-- TAMAMEN gorunmez kaldi: Mikro API'si (SPID 54, sleeping, acik_tran=1) X KEY kilitlerini
-- E_FATURA_ISLEMLERI ve E_IRSALIYE_DETAYLARI uzerinde tutuyordu, CHA ve STH ise BOSTU.
-- Nobetci ""kilit yok"" dedi; bu arada TEK26-4760'in baglamasi dakikada bir dusuyordu
-- (187 log satiri) ve kimse haberdar olmadi. Kor nokta tam da EN YENI yazma yollarimizin
-- (fatura gonderim + e-irsaliye kuyrugu) tablolarindaydi.
--
-- SIRA SONDA, bilerek: CHA/STH kilitliyken uretilen uyari metni birebir eskisi gibi kalsin.
IF @bloklandi = 0
BEGIN
    BEGIN TRY
        SELECT @c = COUNT(*) FROM dbo.E_FATURA_ISLEMLERI WHERE efi_iptal = 0;
    END TRY
    BEGIN CATCH
        IF ERROR_NUMBER() = 1222
        BEGIN
            SET @bloklandi = 1;
            SET @tablo = N'E_FATURA_ISLEMLERI';
        END
        ELSE THROW;
    END CATCH
END

IF @bloklandi = 0
BEGIN
    BEGIN TRY
        SELECT @d = COUNT(*) FROM dbo.E_IRSALIYE_DETAYLARI WHERE eir_evrak_tip = 1;
    END TRY
    BEGIN CATCH
        IF ERROR_NUMBER() = 1222
        BEGIN
            SET @bloklandi = 1;
            SET @tablo = N'E_IRSALIYE_DETAYLARI';
        END
        ELSE THROW;
    END CATCH
END

SET @nolocksuzMs = DATEDIFF(MILLISECOND, @t0, SYSDATETIME());
SET LOCK_TIMEOUT -1;

-- 3) KİM TUTUYOR — yalnız VIEW SERVER STATE verildiyse dolar.
--    Yetki yoksa sys.dm_exec_sessions HATA VERMEZ, sadece kendi oturumumuzu döndürür; o da
--    @@SPID süzgecine takılır ve @bloklayan NULL kalır. Yani bu blok yetkisiz kurulumda
--    sessizce atlanır (bkz. sql/view_server_state_grant.sql).
--    Aranan imza: UYUYAN ama açık transaction tutan oturum — 08.09.2026'da Mikro API'sinin
--    tam olarak yaptığı şey.
IF @bloklandi = 1
BEGIN
    BEGIN TRY
        SELECT TOP 1 @bloklayan =
               ISNULL(s.program_name, N'?')  COLLATE DATABASE_DEFAULT
             + N' | login='  + ISNULL(s.login_name, N'?') COLLATE DATABASE_DEFAULT
             + N' | host='   + ISNULL(s.host_name,  N'?') COLLATE DATABASE_DEFAULT
             + N' | durum='  + ISNULL(s.status, N'?')     COLLATE DATABASE_DEFAULT
             + N' | acik_tran=' + CAST(s.open_transaction_count AS NVARCHAR(10))
             + N' | son_istek=' + ISNULL(CONVERT(NVARCHAR(19), s.last_request_end_time, 120), N'?')
        FROM sys.dm_exec_sessions s
        WHERE s.is_user_process        = 1
          AND s.session_id            <> @@SPID
          AND s.open_transaction_count > 0
        ORDER BY CASE WHEN s.status = N'sleeping' THEN 0 ELSE 1 END,
                 s.last_request_end_time;
    END TRY
    BEGIN CATCH
        SET @bloklayan = NULL;
    END CATCH
END

SELECT @bloklandi   AS bloklandi,
       @nolockMs    AS nolock_ms,
       @nolocksuzMs AS nolocksuz_ms,
       @tablo       AS tablo,
       @bloklayan   AS bloklayan;";

    private const string MikroApiProgramDeseni = "%KRO AP%";

    /// <summary>
    /// Without the permission the batch returns one row with yetki = 0 and stops. Otherwise it
    /// returns zero rows or one row, the matching transaction with the earliest begin time. acik_sn
    /// and bosta_sn are whole seconds measured against the server's GETDATE().
    /// </summary>
    private const string AcikTransactionSql = @"
SET NOCOUNT ON;

IF ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, N'VIEW SERVER STATE'), 0) <> 1
BEGIN
    SELECT CAST(0 AS BIT) AS yetki;
    RETURN;
END

SELECT TOP 1
       CAST(1 AS BIT)                                         AS yetki,
       s.session_id                                           AS spid,
       st.transaction_id                                      AS tran_id,
       DATEDIFF(SECOND, at.transaction_begin_time, GETDATE()) AS acik_sn,
       DATEDIFF(SECOND, s.last_request_end_time,  GETDATE())  AS bosta_sn,
       s.program_name                                         AS program,
       DB_NAME(s.database_id)                                 AS veritabani
FROM sys.dm_exec_sessions s
JOIN sys.dm_tran_session_transactions st ON st.session_id     = s.session_id
JOIN sys.dm_tran_active_transactions  at ON at.transaction_id = st.transaction_id
WHERE s.is_user_process        = 1
  AND s.session_id            <> @@SPID
  AND s.status                 = N'sleeping'
  AND s.open_transaction_count > 0
  AND s.program_name        LIKE @programDeseni
ORDER BY at.transaction_begin_time;";

    public KilitOlcumRepository(SqlConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    public async Task<KilitOlcumu> OlcAsync(CancellationToken ct = default)
    {
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            // Each lock-timed read waits at most about 3 s and the batch stops at the first
            // timeout. For example, four reads that each wait 2.9 s take about 11.6 s plus the
            // baseline, which stays within this 30 s limit.
            await using var cmd = new SqlCommand(Sql, cn) { CommandTimeout = 30 };
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // The batch always ends with a SELECT, so an empty reader is treated like a failed
            // measurement.
            if (!await r.ReadAsync(ct)) return KilitOlcumu.Olculemedi;

            // GetBoolean and GetInt32 need the exact column types the batch produces: BIT for
            // bloklandi and DATEDIFF's INT for the two timings.
            return new KilitOlcumu(
                Bloklandi: r.GetBoolean(r.GetOrdinal("bloklandi")),
                NolockMs: r.GetInt32(r.GetOrdinal("nolock_ms")),
                NolocksuzMs: r.GetInt32(r.GetOrdinal("nolocksuz_ms")),
                Bloklayan: Metin(r, "bloklayan"),
                Tablo: Metin(r, "tablo"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (SqlException)
        {
            // Yetki/erişim arızası ("kilit yok" sonucu DEĞİL) — Olculemedi ayrımı için.
            return KilitOlcumu.Olculemedi;
        }
    }

    /// <summary>
    /// Static, so callers can read the threshold without an instance.
    /// </summary>
    public static int EsikMs => KilitEsigiMs;

    public async Task<AcikTransactionOlcumu> MikroApiAcikTransactionAsync(CancellationToken ct = default)
    {
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(AcikTransactionSql, cn) { CommandTimeout = 10 };
            cmd.Parameters.Add("@programDeseni", System.Data.SqlDbType.NVarChar, 60).Value = MikroApiProgramDeseni;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // With permission granted, an empty result means no matching session, which is
            // reported as Yok, distinct from Olculemedi.
            if (!await r.ReadAsync(ct)) return AcikTransactionOlcumu.Yok;
            // The permission-check branch returns only yetki = 0, so it is reported as a failed
            // measurement rather than as no transaction.
            if (!r.GetBoolean(r.GetOrdinal("yetki"))) return AcikTransactionOlcumu.Olculemedi;

            // spid and tran_id go through Convert because session_id and transaction_id are not
            // read with typed getters here.
            return new AcikTransactionOlcumu(
                Gecerli: true,
                Spid:    Convert.ToInt32(r["spid"]),
                TransactionId:  Convert.ToInt64(r["tran_id"]),
                AcikSn:  Sayi(r, "acik_sn"),
                BostaSn: Sayi(r, "bosta_sn"),
                Program: MetinOrNull(r, "program"),
                Veritabani: MetinOrNull(r, "veritabani"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (SqlException)
        {
            return AcikTransactionOlcumu.Olculemedi;
        }
    }

    private static string? Metin(SqlDataReader r, string ad)
    {
        var i = r.GetOrdinal(ad);
        // GetString requires a string column, and GetOrdinal throws IndexOutOfRangeException for
        // an unknown name; neither is a SqlException, so both escape the catch clauses.
        return r.IsDBNull(i) ? null : r.GetString(i).Trim();
    }

    /// <summary>
    /// NULL reads as 0, the same as a real zero; for example, bosta_sn is NULL when
    /// last_request_end_time is NULL.
    /// </summary>
    private static int Sayi(SqlDataReader r, string ad) =>
        r.IsDBNull(r.GetOrdinal(ad)) ? 0 : Convert.ToInt32(r[ad]);

    /// <summary>
    /// Uses ToString instead of GetString, so it also accepts columns that are not string-typed.
    /// </summary>
    private static string? MetinOrNull(SqlDataReader r, string ad) =>
        r.IsDBNull(r.GetOrdinal(ad)) ? null : r[ad].ToString()?.Trim();
}
