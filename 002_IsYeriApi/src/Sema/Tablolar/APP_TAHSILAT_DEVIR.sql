IF OBJECT_ID(N'dbo.APP_TAHSILAT_DEVIR', N'U') IS NULL
CREATE TABLE dbo.APP_TAHSILAT_DEVIR (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    kullanici_adi nvarchar(64),
    tutar decimal(18,2) NOT NULL,
    aciklama nvarchar(500),
    devir_tarihi date,
    ekleyen_id int,
    ekleyen_adi nvarchar(64),
    tarih datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    kapatma_id bigint
);
