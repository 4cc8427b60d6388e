IF OBJECT_ID(N'dbo.APP_POS_TAKSIT_LIMIT', N'U') IS NULL
CREATE TABLE dbo.APP_POS_TAKSIT_LIMIT (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    banka_kodu nvarchar(20),
    alt_tutar decimal(18,2),
    max_taksit int NOT NULL,
    aktif bit NOT NULL DEFAULT (1)
);
