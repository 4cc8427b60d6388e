IF OBJECT_ID(N'dbo.APP_IRSALIYE_FIYAT_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_IRSALIYE_FIYAT_LOG (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    fatura_guid uniqueidentifier,
    seri nvarchar(20),
    sira int,
    satirno int,
    stok_kod nvarchar(25),
    sth_guid uniqueidentifier,
    aksiyon nvarchar(50) NOT NULL,
    detay nvarchar(max),
    kullanici_id int,
    kullanici_adi nvarchar(100),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
