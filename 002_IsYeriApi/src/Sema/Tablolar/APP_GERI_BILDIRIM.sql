IF OBJECT_ID(N'dbo.APP_GERI_BILDIRIM', N'U') IS NULL
CREATE TABLE dbo.APP_GERI_BILDIRIM (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    kullanici_adi nvarchar(100),
    konu nvarchar(200),
    tip nvarchar(50),
    durum nvarchar(20),
    app_version nvarchar(50),
    platform nvarchar(20),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    guncelleme_t datetime2(0)
);
