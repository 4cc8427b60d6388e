IF OBJECT_ID(N'dbo.APP_KULLANICI_VERGI_NOLARI', N'U') IS NULL
CREATE TABLE dbo.APP_KULLANICI_VERGI_NOLARI (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    vergi_no nvarchar(20) NOT NULL,
    aktif bit NOT NULL DEFAULT (1),
    aciklama nvarchar(200),
    ekleyen nvarchar(100),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    UNIQUE (kullanici_id, vergi_no)
);
