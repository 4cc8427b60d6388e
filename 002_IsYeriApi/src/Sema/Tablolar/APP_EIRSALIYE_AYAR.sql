IF OBJECT_ID(N'dbo.APP_EIRSALIYE_AYAR', N'U') IS NULL
CREATE TABLE dbo.APP_EIRSALIYE_AYAR (
    id int NOT NULL PRIMARY KEY,
    aktif bit NOT NULL DEFAULT (0),
    baraj_seri nvarchar(20),
    baraj_sira int,
    olgunlasma_saat int NOT NULL DEFAULT (48),
    parti_tavani int NOT NULL DEFAULT (0),
    azami_deneme int NOT NULL DEFAULT (3),
    duraklatildi bit NOT NULL DEFAULT (0),
    duraklatma_t datetime2(0),
    duraklatma_nedeni nvarchar(1000),
    duraklatan_kuyruk_id int,
    son_kosu_t datetime2(0),
    son_kosu_sonuc nvarchar(1000),
    lastup_t datetime2(0)
);
