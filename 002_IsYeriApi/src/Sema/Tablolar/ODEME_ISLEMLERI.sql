IF OBJECT_ID(N'dbo.ODEME_ISLEMLERI', N'U') IS NULL
CREATE TABLE dbo.ODEME_ISLEMLERI (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    order_id nvarchar(64) NOT NULL,
    kullanici_id int,
    cari_kod nvarchar(25),
    tutar decimal(18,2),
    taksit int,
    banka_kodu nvarchar(20),
    durum nvarchar(20),
    kart_son4 nvarchar(4),
    mikro_aktarildi bit NOT NULL DEFAULT (0),
    mikro_makbuz_seri nvarchar(20),
    mikro_makbuz_no int,
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
