IF OBJECT_ID(N'dbo.APP_POS_BIN_SENKRON', N'U') IS NULL
CREATE TABLE dbo.APP_POS_BIN_SENKRON (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    durum nvarchar(20) NOT NULL,
    gelen_kayit int NOT NULL,
    eklenen int NOT NULL,
    guncellenen int NOT NULL,
    silinen int NOT NULL,
    mesaj nvarchar(1000),
    sure_ms int NOT NULL,
    cagri_yapildi bit NOT NULL,
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
