IF OBJECT_ID(N'dbo.APP_FATURA_FIS_AYAR', N'U') IS NULL
CREATE TABLE dbo.APP_FATURA_FIS_AYAR (
    id int NOT NULL PRIMARY KEY,
    aktif bit NOT NULL DEFAULT (0),
    en_eski_tarih date
);
