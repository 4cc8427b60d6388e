IF OBJECT_ID(N'dbo.APP_NABIZ_UYARI', N'U') IS NULL
CREATE TABLE dbo.APP_NABIZ_UYARI (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kod nvarchar(100) NOT NULL UNIQUE,
    parmak_izi nvarchar(500),
    detay nvarchar(max),
    acilma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    son_gorulme_t datetime2(0),
    kapanma_t datetime2(0),
    bildirim_t datetime2(0),
    bildirilen_cihaz int,
    lastup_t datetime2(0)
);
