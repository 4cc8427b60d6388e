IF OBJECT_ID(N'dbo.APP_KAGIT_BITIRME_BILDIRIM', N'U') IS NULL
CREATE TABLE dbo.APP_KAGIT_BITIRME_BILDIRIM (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    gun date NOT NULL,
    gonderim_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    UNIQUE (kullanici_id, gun)
);
