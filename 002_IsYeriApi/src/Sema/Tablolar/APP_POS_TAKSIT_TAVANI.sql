IF OBJECT_ID(N'dbo.APP_POS_TAKSIT_TAVANI', N'U') IS NULL
CREATE TABLE dbo.APP_POS_TAKSIT_TAVANI (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    banka_kodu nvarchar(20),
    max_taksit int NOT NULL,
    gecerli_bitis_utc datetime2(0),
    olusturan_id int,
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    UNIQUE (kullanici_id, banka_kodu)
);
