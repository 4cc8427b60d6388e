IF OBJECT_ID(N'dbo.APP_TEKLIF_DUZENLEME_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_TEKLIF_DUZENLEME_LOG (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    seri nvarchar(20),
    sira int,
    satirno int,
    stok_kod nvarchar(25),
    aksiyon nvarchar(50),
    detay nvarchar(2000),
    kullanici_id int,
    mikro_kullanici_no smallint,
    kullanici_adi nvarchar(100),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
