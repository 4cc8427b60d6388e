IF OBJECT_ID(N'dbo.APP_TOKENS', N'U') IS NULL
CREATE TABLE dbo.APP_TOKENS (
    token nvarchar(200) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    app_id nvarchar(50) NOT NULL,
    scope nvarchar(200) NOT NULL,
    son_kullanma datetime2(0) NOT NULL
);
