IF OBJECT_ID(N'dbo.APP_CARI_NOT_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_CARI_NOT_LOG (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    zaman datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    kullanici_id int NOT NULL,
    kullanici_adi nvarchar(100),
    cari_kod nvarchar(25) NOT NULL,
    islem nvarchar(20) NOT NULL,
    eski_metin nvarchar(max),
    yeni_metin nvarchar(max)
);
