IF OBJECT_ID(N'dbo.APP_PORTAL_HESAP_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_PORTAL_HESAP_LOG (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int,
    kullanici_adi nvarchar(100),
    hedef_kullanici_id int,
    hedef_kullanici_adi nvarchar(100),
    aksiyon nvarchar(50),
    cari_kod nvarchar(25),
    cari_unvan nvarchar(200),
    detay nvarchar(2000),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
