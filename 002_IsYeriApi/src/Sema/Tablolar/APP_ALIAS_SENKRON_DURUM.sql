IF OBJECT_ID(N'dbo.APP_ALIAS_SENKRON_DURUM', N'U') IS NULL
CREATE TABLE dbo.APP_ALIAS_SENKRON_DURUM (
    id int NOT NULL PRIMARY KEY,
    son_vkn nvarchar(20),
    son_kosu_bas datetime2(0),
    son_kosu_bit datetime2(0),
    son_ozet nvarchar(2000)
);
