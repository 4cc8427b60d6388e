IF OBJECT_ID(N'dbo.APP_ALIAS_SENKRON_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_ALIAS_SENKRON_LOG (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kosu_id uniqueidentifier,
    cari_kod nvarchar(25),
    alan nvarchar(50),
    karar nvarchar(50),
    eski_deger nvarchar(200),
    yeni_deger nvarchar(200),
    aday_sayisi int,
    yazildi bit NOT NULL DEFAULT (0),
    not_metni nvarchar(1000),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
