IF OBJECT_ID(N'dbo.APP_TAHSILAT_TESLIM', N'U') IS NULL
CREATE TABLE dbo.APP_TAHSILAT_TESLIM (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    kullanici_adi nvarchar(64),
    tutar decimal(18,2) NOT NULL,
    yontem nvarchar(20),
    aciklama nvarchar(500),
    teslim_tarihi date,
    tarih datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    kapatma_id bigint
);
