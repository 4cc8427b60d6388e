IF OBJECT_ID(N'dbo.APP_FABRIKA_ENGEL', N'U') IS NULL
CREATE TABLE dbo.APP_FABRIKA_ENGEL (
    grup_anahtari nvarchar(200) NOT NULL PRIMARY KEY,
    grup_ad nvarchar(200),
    engelleyen_kul int,
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
