IF OBJECT_ID(N'dbo.APP_MUSTERI_BILGI_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_MUSTERI_BILGI_LOG (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int,
    cari_kod nvarchar(25),
    alan nvarchar(50),
    eski_deger nvarchar(500),
    yeni_deger nvarchar(500),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
