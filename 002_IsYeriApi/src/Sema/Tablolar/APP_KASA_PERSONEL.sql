IF OBJECT_ID(N'dbo.APP_KASA_PERSONEL', N'U') IS NULL
CREATE TABLE dbo.APP_KASA_PERSONEL (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ad nvarchar(100) NOT NULL,
    tip nvarchar(20) NOT NULL,
    aktif bit NOT NULL DEFAULT (1),
    ad_durumu nvarchar(20) NOT NULL,
    ise_baslama date,
    notlar nvarchar(1000),
    kaynak nvarchar(20) NOT NULL,
    excel_sekme nvarchar(100),
    olusturan_id int,
    olusturan_adi nvarchar(100),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    duzelten_id int,
    duzelten_adi nvarchar(100),
    duzeltme_t datetime2(0),
    silindi bit NOT NULL DEFAULT (0),
    silen_id int,
    silen_adi nvarchar(100),
    silme_t datetime2(0),
    INDEX UX_APP_KASA_PERSONEL_ad UNIQUE (ad) WHERE silindi = 0
);
