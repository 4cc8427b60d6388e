IF OBJECT_ID(N'dbo.APP_POS_BIN_SENKRON', N'U') IS NULL
CREATE TABLE dbo.APP_POS_BIN_SENKRON (
    id int NOT NULL PRIMARY KEY,
    son_senkron_t datetime2(0),
    satir_sayisi int,
    son_hata nvarchar(1000)
);
