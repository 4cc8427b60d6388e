IF OBJECT_ID(N'dbo.APP_ODEME_PLANI', N'U') IS NULL
CREATE TABLE dbo.APP_ODEME_PLANI (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    vade date NOT NULL,
    alacakli nvarchar(200),
    evrak_turu nvarchar(50),
    tutar decimal(18,2),
    doviz_kodu nvarchar(10),
    banka nvarchar(100),
    belge_no nvarchar(100),
    borclu_firma nvarchar(200),
    aciklama nvarchar(1000),
    durum nvarchar(20),
    kaynak nvarchar(20),
    mikro_anahtar nvarchar(100),
    olusturan_id int,
    olusturan_adi nvarchar(100),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    durum_degistiren_id int,
    durum_degistiren_adi nvarchar(100),
    durum_zaman datetime2(0)
);
