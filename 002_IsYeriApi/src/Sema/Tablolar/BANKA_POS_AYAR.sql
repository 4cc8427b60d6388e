IF OBJECT_ID(N'dbo.BANKA_POS_AYAR', N'U') IS NULL
CREATE TABLE dbo.BANKA_POS_AYAR (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    banka_kodu nvarchar(20) NOT NULL,
    banka_adi nvarchar(100),
    aktif bit NOT NULL DEFAULT (1),
    max_taksit int
);
