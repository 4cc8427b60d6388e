IF OBJECT_ID(N'dbo.APP_SIPARIS_AKSIYON_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_SIPARIS_AKSIYON_LOG (
    log_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    kullanici_adi nvarchar(100),
    aksiyon nvarchar(50) NOT NULL,
    sip_seri nvarchar(20),
    sip_sira int NOT NULL,
    sip_satirno int NOT NULL,
    onceki_onayci smallint,
    onceki_kapat_fl bit,
    kismi_kapatilan decimal(18,4),
    kismi_kalan decimal(18,4),
    sil_stok_kod nvarchar(25),
    sil_stok_adi nvarchar(200),
    sil_musteri_kod nvarchar(25),
    sil_cari_unvan nvarchar(200),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_APP_SIPARIS_AKSIYON_LOG_evrak'
               AND object_id = OBJECT_ID(N'dbo.APP_SIPARIS_AKSIYON_LOG'))
    CREATE INDEX IX_APP_SIPARIS_AKSIYON_LOG_evrak ON dbo.APP_SIPARIS_AKSIYON_LOG (sip_seri, sip_sira, sip_satirno, olusturma_t)
        INCLUDE (aksiyon, kullanici_adi, kismi_kapatilan);
