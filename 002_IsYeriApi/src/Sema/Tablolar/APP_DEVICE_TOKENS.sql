IF OBJECT_ID(N'dbo.APP_DEVICE_TOKENS', N'U') IS NULL
CREATE TABLE dbo.APP_DEVICE_TOKENS (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    token nvarchar(512) NOT NULL UNIQUE,
    platform nvarchar(20) NOT NULL,
    app_id nvarchar(50),
    cihaz_adi nvarchar(200),
    os_surum nvarchar(100),
    olusturma_tarihi datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    son_guncelleme datetime2(0) NOT NULL
);
