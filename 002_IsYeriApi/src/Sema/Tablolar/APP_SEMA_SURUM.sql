IF OBJECT_ID(N'dbo.APP_SEMA_SURUM', N'U') IS NULL
CREATE TABLE dbo.APP_SEMA_SURUM (
    betik nvarchar(200) NOT NULL PRIMARY KEY,
    sha256 nvarchar(64) NOT NULL,
    damga nvarchar(100),
    uygulama_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
