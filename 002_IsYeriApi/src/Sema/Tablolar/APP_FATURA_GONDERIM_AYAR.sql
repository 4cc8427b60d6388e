IF OBJECT_ID(N'dbo.APP_FATURA_GONDERIM_AYAR', N'U') IS NULL
CREATE TABLE dbo.APP_FATURA_GONDERIM_AYAR (
    id int NOT NULL PRIMARY KEY,
    aktif bit NOT NULL DEFAULT (0),
    duraklatildi bit NOT NULL DEFAULT (0),
    duraklatma_t datetime2(0),
    duraklatma_nedeni nvarchar(500),
    azami_deneme int NOT NULL DEFAULT (3),
    tur_tavani int NOT NULL DEFAULT (2),
    son_kosu_t datetime2(0),
    son_kosu_sonuc nvarchar(500),
    lastup_t datetime2(0),
    lastup_id int
);
