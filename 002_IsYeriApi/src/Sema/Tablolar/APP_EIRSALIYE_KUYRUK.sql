IF OBJECT_ID(N'dbo.APP_EIRSALIYE_KUYRUK', N'U') IS NULL
CREATE TABLE dbo.APP_EIRSALIYE_KUYRUK (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    eir_guid uniqueidentifier NOT NULL UNIQUE,
    seri nvarchar(20) NOT NULL,
    sira int NOT NULL,
    evrak_tip tinyint NOT NULL,
    app_mi bit NOT NULL DEFAULT (0),
    cari_kod nvarchar(25),
    kesim_t datetime2(0) NOT NULL,
    durum nvarchar(20) NOT NULL,
    deneme_sayisi int NOT NULL DEFAULT (0),
    ilk_deneme_t datetime2(0),
    son_deneme_t datetime2(0),
    son_hata_kodu nvarchar(50),
    son_hata nvarchar(2000),
    gonderim_t datetime2(0),
    gib_seri nvarchar(20),
    gib_sira int,
    sira_uyumsuz bit NOT NULL DEFAULT (0),
    lastup_t datetime2(0)
);
