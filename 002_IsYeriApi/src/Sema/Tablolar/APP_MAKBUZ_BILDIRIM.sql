IF OBJECT_ID(N'dbo.APP_MAKBUZ_BILDIRIM', N'U') IS NULL
CREATE TABLE dbo.APP_MAKBUZ_BILDIRIM (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    cha_guid uniqueidentifier NOT NULL,
    kullanici_id int NOT NULL,
    seri nvarchar(20),
    sira int,
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    UNIQUE (cha_guid, kullanici_id)
);
