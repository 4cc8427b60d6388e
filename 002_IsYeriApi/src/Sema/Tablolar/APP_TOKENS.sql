IF OBJECT_ID(N'dbo.APP_TOKENS', N'U') IS NULL
CREATE TABLE dbo.APP_TOKENS (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    token nvarchar(200) NOT NULL,
    kullanici_id int NOT NULL,
    app_id nvarchar(50),
    scope nvarchar(200),
    son_kullanma datetime2(0),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
