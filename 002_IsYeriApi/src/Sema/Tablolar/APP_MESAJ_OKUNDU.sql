IF OBJECT_ID(N'dbo.APP_MESAJ_OKUNDU', N'U') IS NULL
CREATE TABLE dbo.APP_MESAJ_OKUNDU (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    mesaj_id bigint NOT NULL,
    kullanici_id int NOT NULL,
    okunma_tarihi datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
