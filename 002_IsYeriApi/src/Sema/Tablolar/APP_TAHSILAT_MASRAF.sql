IF OBJECT_ID(N'dbo.APP_TAHSILAT_MASRAF', N'U') IS NULL
CREATE TABLE dbo.APP_TAHSILAT_MASRAF (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    kullanici_adi nvarchar(64),
    tutar decimal(18,2) NOT NULL,
    aciklama nvarchar(500),
    kategori nvarchar(50),
    masraf_tarihi date,
    tarih datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    kapatma_id bigint
);
