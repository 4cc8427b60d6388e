IF OBJECT_ID(N'dbo.APP_BILDIRIM_OKUMA', N'U') IS NULL
CREATE TABLE dbo.APP_BILDIRIM_OKUMA (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    bildirim_turu nvarchar(50) NOT NULL,
    bildirim_anahtari nvarchar(200) NOT NULL,
    okunma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
