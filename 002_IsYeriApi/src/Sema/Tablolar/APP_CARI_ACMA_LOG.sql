IF OBJECT_ID(N'dbo.APP_CARI_ACMA_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_CARI_ACMA_LOG (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int,
    kullanici_adi nvarchar(100),
    cari_kod nvarchar(25),
    cari_unvan nvarchar(200),
    detay nvarchar(max),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
