IF OBJECT_ID(N'dbo.APP_TAHSILAT_KASA_KAPATMA', N'U') IS NULL
CREATE TABLE dbo.APP_TAHSILAT_KASA_KAPATMA (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    kullanici_adi nvarchar(64),
    kapatan_id int NOT NULL,
    kapatan_adi nvarchar(64),
    kapatma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    nakit_toplam decimal(18,2) NOT NULL,
    cek_adet int NOT NULL,
    cek_toplam decimal(18,2) NOT NULL,
    senet_adet int NOT NULL,
    senet_toplam decimal(18,2) NOT NULL,
    masraf_toplam decimal(18,2) NOT NULL,
    teslim_toplam decimal(18,2) NOT NULL,
    devir_toplam decimal(18,2) NOT NULL,
    net_nakit decimal(18,2) NOT NULL
);
