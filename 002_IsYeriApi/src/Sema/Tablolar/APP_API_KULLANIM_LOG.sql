IF OBJECT_ID(N'dbo.APP_API_KULLANIM_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_API_KULLANIM_LOG (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    tarih_saat datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    kullanici_id int,
    kullanici_adi nvarchar(100),
    scope nvarchar(200),
    app_id nvarchar(50),
    method nvarchar(10) NOT NULL,
    route nvarchar(300) NOT NULL,
    path nvarchar(500) NOT NULL,
    query_string nvarchar(2000),
    status_code int NOT NULL,
    sure_ms int NOT NULL,
    ip nvarchar(64),
    app_version nvarchar(50),
    platform nvarchar(20),
    user_agent nvarchar(500),
    INDEX IX_API_KULLANIM_LOG_TARIH (tarih_saat DESC)
);
