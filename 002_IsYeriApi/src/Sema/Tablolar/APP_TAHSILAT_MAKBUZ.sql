IF OBJECT_ID(N'dbo.APP_TAHSILAT_MAKBUZ', N'U') IS NULL
CREATE TABLE dbo.APP_TAHSILAT_MAKBUZ (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    makbuz_tip tinyint NOT NULL,
    cari_kod nvarchar(40) NOT NULL,
    cari_unvan nvarchar(120),
    srmrk_kodu nvarchar(25),
    satici_kodu nvarchar(25),
    tutar decimal(18,2) NOT NULL,
    aciklama nvarchar(500),
    vade date,
    cek_senet_no nvarchar(50),
    banka nvarchar(100),
    sube nvarchar(100),
    borclu nvarchar(100),
    kesideyeri nvarchar(100),
    cha_seri nvarchar(20) NOT NULL DEFAULT (N'TM'),
    cha_sira int,
    cha_guid uniqueidentifier,
    cha_trefno nvarchar(50),
    durum nvarchar(20) NOT NULL,
    olusturan_id int,
    olusturan_adi nvarchar(64),
    teslim_durumu nvarchar(20) NOT NULL,
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    teslim_alan_id int,
    teslim_alan_adi nvarchar(64),
    teslim_t datetime2(0),
    kapatma_id bigint,
    iptal_t datetime2(0),
    iptal_eden_id int
);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_APP_TAHSILAT_MAKBUZ_cha_guid'
               AND object_id = OBJECT_ID(N'dbo.APP_TAHSILAT_MAKBUZ'))
    CREATE UNIQUE INDEX UX_APP_TAHSILAT_MAKBUZ_cha_guid ON dbo.APP_TAHSILAT_MAKBUZ (cha_guid)
        WHERE cha_guid IS NOT NULL;
