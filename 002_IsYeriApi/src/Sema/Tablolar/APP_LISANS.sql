IF OBJECT_ID(N'dbo.APP_LISANS', N'U') IS NULL
CREATE TABLE dbo.APP_LISANS (
    id int NOT NULL PRIMARY KEY,
    lisans_kademe tinyint NOT NULL,
    mesaj nvarchar(1000),
    unvan nvarchar(200),
    bitis date,
    kalan_gun int,
    moduller nvarchar(1000),
    ekranlar nvarchar(2000),
    sunucu_uygula bit NOT NULL DEFAULT (0),
    yayin_surumu nvarchar(50),
    son_basarili_t datetime2(0),
    son_deneme_t datetime2(0),
    son_hata nvarchar(1000),
    lastup_t datetime2(0)
);
