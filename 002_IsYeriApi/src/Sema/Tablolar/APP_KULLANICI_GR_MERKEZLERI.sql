IF OBJECT_ID(N'dbo.APP_KULLANICI_GR_MERKEZLERI', N'U') IS NULL
CREATE TABLE dbo.APP_KULLANICI_GR_MERKEZLERI (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    cari_kod nvarchar(25) NOT NULL,
    srmrk_kodu nvarchar(25) NOT NULL,
    ekleyen_id int,
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    UNIQUE (kullanici_id, cari_kod, srmrk_kodu)
);
