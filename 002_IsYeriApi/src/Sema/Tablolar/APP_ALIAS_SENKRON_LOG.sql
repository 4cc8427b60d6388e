IF OBJECT_ID(N'dbo.APP_ALIAS_SENKRON_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_ALIAS_SENKRON_LOG (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kosu_id uniqueidentifier NOT NULL,
    cari_kod nvarchar(50) NOT NULL,
    alan nvarchar(50) NOT NULL,
    karar nvarchar(50) NOT NULL,
    eski_deger nvarchar(200),
    yeni_deger nvarchar(200),
    aday_sayisi int NOT NULL,
    yazildi bit NOT NULL DEFAULT (0),
    not_metni nvarchar(1000),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
