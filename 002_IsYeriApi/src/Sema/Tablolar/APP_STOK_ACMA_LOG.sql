IF OBJECT_ID(N'dbo.APP_STOK_ACMA_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_STOK_ACMA_LOG (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int,
    kullanici_adi nvarchar(100),
    stok_kod nvarchar(25),
    stok_adi nvarchar(200),
    detay nvarchar(max),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
