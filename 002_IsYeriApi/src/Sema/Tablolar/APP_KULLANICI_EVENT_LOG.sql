IF OBJECT_ID(N'dbo.APP_KULLANICI_EVENT_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_KULLANICI_EVENT_LOG (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    zaman_server datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    zaman_client datetime2(0),
    kullanici_id int,
    oturum_id nvarchar(100),
    app_id nvarchar(50),
    tip nvarchar(50),
    ekran nvarchar(100),
    hedef nvarchar(200),
    sure_ms int,
    ek_veri nvarchar(max),
    app_version nvarchar(50),
    platform nvarchar(20)
);
