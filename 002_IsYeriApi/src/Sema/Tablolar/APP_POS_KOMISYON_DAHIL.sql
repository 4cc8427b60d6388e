IF OBJECT_ID(N'dbo.APP_POS_KOMISYON_DAHIL', N'U') IS NULL
CREATE TABLE dbo.APP_POS_KOMISYON_DAHIL (
    banka_kod nvarchar(20) NOT NULL PRIMARY KEY,
    dahil bit NOT NULL DEFAULT (0),
    guncelleyen_id int,
    guncelleme_tarih datetime2(0)
);
