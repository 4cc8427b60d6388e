IF OBJECT_ID(N'dbo.APP_KULLANICI_YONETIM_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_KULLANICI_YONETIM_LOG (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    yapan_id int NOT NULL,
    yapan_adi nvarchar(100),
    hedef_id int,
    hedef_adi nvarchar(100),
    islem nvarchar(50) NOT NULL,
    onceki_rol nvarchar(20),
    yeni_rol nvarchar(20),
    iptal_token int,
    aciklama nvarchar(500),
    zaman datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
