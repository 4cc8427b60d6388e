IF OBJECT_ID(N'dbo.APP_API_KULLANIM_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_API_KULLANIM_LOG (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    tarih_saat datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    kullanici_id int,
    kullanici_adi nvarchar(100),
    scope nvarchar(200),
    app_id nvarchar(50),
    method nvarchar(10),
    route nvarchar(300),
    path nvarchar(500),
    query_string nvarchar(2000),
    status_code int,
    sure_ms int,
    ip nvarchar(64),
    app_version nvarchar(50),
    platform nvarchar(20),
    user_agent nvarchar(500)
);
