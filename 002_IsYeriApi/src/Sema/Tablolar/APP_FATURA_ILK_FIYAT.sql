IF OBJECT_ID(N'dbo.APP_FATURA_ILK_FIYAT', N'U') IS NULL
CREATE TABLE dbo.APP_FATURA_ILK_FIYAT (
    sth_guid uniqueidentifier NOT NULL PRIMARY KEY,
    fatura_guid uniqueidentifier NOT NULL,
    seri nvarchar(20),
    sira int,
    tarih date,
    cari_kod nvarchar(25),
    stok_kod nvarchar(25),
    miktar decimal(18,4),
    birim_fiyat decimal(18,4) NOT NULL,
    isk1_yuzde decimal(9,4) NOT NULL,
    isk2_yuzde decimal(9,4) NOT NULL,
    isk3_yuzde decimal(9,4) NOT NULL,
    isk1_tutar decimal(18,4),
    isk2_tutar decimal(18,4),
    isk3_tutar decimal(18,4),
    kaynak nvarchar(20) NOT NULL,
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
