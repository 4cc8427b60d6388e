IF OBJECT_ID(N'dbo.APP_TAHSILAT_KASA_KAPATMA', N'U') IS NULL
CREATE TABLE dbo.APP_TAHSILAT_KASA_KAPATMA (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    kullanici_adi nvarchar(64),
    kapatan_id int,
    kapatan_adi nvarchar(64),
    kapatma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    nakit_toplam decimal(18,2),
    cek_adet int,
    cek_toplam decimal(18,2),
    senet_adet int,
    senet_toplam decimal(18,2),
    masraf_toplam decimal(18,2),
    teslim_toplam decimal(18,2),
    devir_toplam decimal(18,2),
    net_nakit decimal(18,2)
);
