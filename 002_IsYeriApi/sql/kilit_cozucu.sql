-- =====================================================================
-- KILIT COZUCU: dbo.APP_KilitCoz (KilitCozucuService her firmada dakikada bir @kur = 1 ile cagirir).
-- Her firmanin uygulama veritabaninda bir kez, SSMS'te sysadmin ile calistirin.
-- <<UYGULAMA_VERITABANI>> ve <<LOGIN>> yerine uygulama veritabanini ve uygulama kimligini yazin.
-- Hedef: baskalarini bloklayan, kendisi bloklanmayan, uyuyan ve acik transaction tutan, bir suredir
-- bosta duran kullanici oturumu. KILL onun transaction'ini geri alir.
-- =====================================================================
USE [<<UYGULAMA_VERITABANI>>];
GO

-- Oldurulen oturumlar; gunluk tavan buradan sayilir.
IF OBJECT_ID(N'dbo.APP_KILIT_COZUCU_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_KILIT_COZUCU_LOG (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    tarih datetime2(0) NOT NULL DEFAULT SYSDATETIME(),
    hedef_spid int NOT NULL,
    hedef_program nvarchar(128) NULL,
    sinif nvarchar(20) NULL,
    bosta_sn int NULL,
    tran_log_kayit int NULL,
    kilitli_tablolar nvarchar(max) NULL
);
GO

CREATE OR ALTER PROCEDURE dbo.APP_KilitCoz
    @kur bit = 1
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @enAzBostaSn   int = 60,   -- hedef en az bu kadar bosta olmali
            @enAzBeklemeSn int = 30,   -- bloklanan bir istek en az bu kadar beklemis olmali
            @gunlukTavan   int = 10,   -- bir gunde en cok bu kadar oturum oldurulur
            @erpApiDeseni  nvarchar(60) = N'%KRO AP%';

    DECLARE @karar nvarchar(20), @sonuc nvarchar(4000), @spid int, @program nvarchar(128),
            @durum nvarchar(30), @kullanici bit, @acikTran int, @bostaSn int, @adet int,
            @beklemeSn int, @tablolar nvarchar(max), @loginler nvarchar(max), @sinif nvarchar(20),
            @tranSn int, @logKayit int, @bugun int, @komut nvarchar(40);

    BEGIN TRY
        IF @kur = 0
            SELECT @karar = N'KAPALI', @sonuc = N'Kilit cozucu kapali (@kur = 0); hicbir oturuma bakilmadi.';
        ELSE
        BEGIN
            -- Kilit basi: baskalarini bloklayan, kendisi bloklanmayan oturum; en uzun bekleteni.
            SELECT TOP 1 @spid = b.blocking_session_id, @adet = b.adet, @beklemeSn = b.en_uzun_ms / 1000
              FROM (SELECT r.blocking_session_id, COUNT(*) AS adet, MAX(r.wait_time) AS en_uzun_ms
                      FROM sys.dm_exec_requests r
                     WHERE r.blocking_session_id > 0 AND r.blocking_session_id <> @@SPID
                     GROUP BY r.blocking_session_id) b
             WHERE b.en_uzun_ms >= @enAzBeklemeSn * 1000
               AND b.blocking_session_id NOT IN (SELECT session_id FROM sys.dm_exec_requests WHERE blocking_session_id <> 0)
             ORDER BY b.en_uzun_ms DESC;

            IF @spid IS NULL
                SELECT @karar = N'HEDEF_YOK', @sonuc = CONCAT(N'En az ', @enAzBeklemeSn, N' sn bloklanmis istek yok.');
            ELSE
            BEGIN
                SELECT @program = s.program_name, @durum = s.status, @kullanici = s.is_user_process,
                       @acikTran = s.open_transaction_count,
                       @bostaSn = DATEDIFF(SECOND, s.last_request_end_time, GETDATE())
                  FROM sys.dm_exec_sessions s
                 WHERE s.session_id = @spid;

                SELECT @tranSn = DATEDIFF(SECOND, MIN(at.transaction_begin_time), GETDATE()),
                       @logKayit = SUM(dt.database_transaction_log_record_count)
                  FROM sys.dm_tran_session_transactions st
                  JOIN sys.dm_tran_active_transactions at ON at.transaction_id = st.transaction_id
                  LEFT JOIN sys.dm_tran_database_transactions dt ON dt.transaction_id = st.transaction_id
                 WHERE st.session_id = @spid;

                SELECT @tablolar = STRING_AGG(t.ad, N', ')
                  FROM (SELECT DISTINCT OBJECT_NAME(l.resource_associated_entity_id, l.resource_database_id) AS ad
                          FROM sys.dm_tran_locks l
                         WHERE l.request_session_id = @spid AND l.resource_type = N'OBJECT') t;

                SELECT @loginler = STRING_AGG(t.login_name, N', ')
                  FROM (SELECT DISTINCT s.login_name
                          FROM sys.dm_exec_requests r JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id
                         WHERE r.blocking_session_id = @spid) t;

                SET @sinif = CASE WHEN @program LIKE @erpApiDeseni THEN N'ERP_API' ELSE N'DIGER' END;

                IF ISNULL(@kullanici, 0) = 0 OR ISNULL(@durum, N'') <> N'sleeping'
                   OR ISNULL(@acikTran, 0) = 0 OR ISNULL(@bostaSn, 0) < @enAzBostaSn
                    SELECT @karar = N'VAZGECILDI',
                           @sonuc = CONCAT(N'Kilit basi SPID ', @spid, N' (', @program, N') oldurulmedi: ',
                                CASE WHEN ISNULL(@kullanici, 0) = 0 THEN N'kullanici oturumu degil'
                                     WHEN ISNULL(@durum, N'') <> N'sleeping' THEN N'uyumuyor (' + ISNULL(@durum, N'?') + N')'
                                     WHEN ISNULL(@acikTran, 0) = 0 THEN N'acik transaction tutmuyor'
                                     ELSE CONCAT(N'yalniz ', @bostaSn, N' sn bosta (esik ', @enAzBostaSn, N')') END, N'.');
                ELSE
                BEGIN
                    SELECT @bugun = COUNT(*) FROM dbo.APP_KILIT_COZUCU_LOG
                     WHERE tarih >= CAST(CAST(SYSDATETIME() AS date) AS datetime2(0));

                    IF @bugun >= @gunlukTavan
                        SELECT @karar = N'TAVAN',
                               @sonuc = CONCAT(N'Bugun ', @bugun, N' oturum olduruldu (tavan ', @gunlukTavan, N'); SPID ', @spid, N' oldurulmedi.');
                    ELSE
                    BEGIN
                        -- KILL degisken almaz: komut yalniz hedefin oturum numarasindan kurulur.
                        SET @komut = N'KILL ' + CAST(@spid AS nvarchar(10)) + N';';
                        EXEC (@komut);

                        INSERT INTO dbo.APP_KILIT_COZUCU_LOG (hedef_spid, hedef_program, sinif, bosta_sn, tran_log_kayit, kilitli_tablolar)
                        VALUES (@spid, @program, @sinif, @bostaSn, @logKayit, @tablolar);

                        SELECT @karar = N'OLDURULDU',
                               @sonuc = CONCAT(N'SPID ', @spid, N' (', @program, N') olduruldu; ', @adet, N' istek bekliyordu.');
                    END
                END
            END
        END
    END TRY
    BEGIN CATCH
        SELECT @karar = N'HATA', @sonuc = CONCAT(N'SQL ', ERROR_NUMBER(), N': ', ERROR_MESSAGE());
    END CATCH

    SELECT @karar     AS karar,
           @spid      AS hedef_spid,
           @program   AS hedef_program,
           @bostaSn   AS bosta_sn,
           @adet      AS bloklanan_adet,
           @beklemeSn AS en_uzun_bekleme_sn,
           @tablolar  AS kilitli_tablolar,
           @loginler  AS bloklanan_loginler,
           @sonuc     AS sonuc,
           @sinif     AS sinif,
           @tranSn    AS tran_acik_sn,
           @logKayit  AS tran_log_kayit;
END
GO

-- Yetkiler: yordam cagirani adina calisir. Diger oturumlari gormek (VIEW SERVER STATE) ve birini
-- bitirmek (ALTER ANY CONNECTION) sunucu duzeyindedir ve master'da verilir.
GRANT EXECUTE ON dbo.APP_KilitCoz TO [<<LOGIN>>];
GO
USE master;
GO
GRANT VIEW SERVER STATE TO [<<LOGIN>>];
GRANT ALTER ANY CONNECTION TO [<<LOGIN>>];
GO
