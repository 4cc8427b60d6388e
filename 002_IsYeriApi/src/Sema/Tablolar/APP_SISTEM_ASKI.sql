IF OBJECT_ID(N'dbo.APP_SISTEM_ASKI', N'U') IS NULL
CREATE TABLE dbo.APP_SISTEM_ASKI (
    id int NOT NULL PRIMARY KEY,
    kademe tinyint NOT NULL,
    mesaj nvarchar(1000),
    neden nvarchar(1000),
    degistiren nvarchar(100),
    degistirme_t datetime2(0),
    lastup_t datetime2(0)
);
