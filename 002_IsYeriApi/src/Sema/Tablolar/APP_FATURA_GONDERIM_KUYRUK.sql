IF OBJECT_ID(N'dbo.APP_FATURA_GONDERIM_KUYRUK', N'U') IS NULL
CREATE TABLE dbo.APP_FATURA_GONDERIM_KUYRUK (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    seri nvarchar(20) NOT NULL,
    sira int NOT NULL,
    cha_uuid uniqueidentifier,
    cari_kod nvarchar(25),
    cari_unvan nvarchar(120),
    fatura_t datetime,
    durum nvarchar(20) NOT NULL,
    bekleme_nedeni nvarchar(500),
    deneme_sayisi int NOT NULL DEFAULT (0),
    ilk_deneme_t datetime2(0),
    son_deneme_t datetime2(0),
    son_hata nvarchar(1000),
    gonderim_t datetime2(0),
    gib_no nvarchar(40),
    gib_uuid nvarchar(40),
    sira_alan_id int,
    sira_alan_ad nvarchar(80),
    sira_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    lastup_t datetime2(0),
    INDEX UX_APP_FAT_GK_belge UNIQUE (seri, sira)
);
