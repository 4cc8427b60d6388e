IF OBJECT_ID(N'dbo.APP_POS_BANKA_EFT', N'U') IS NULL
CREATE TABLE dbo.APP_POS_BANKA_EFT (
    eft_kod int NOT NULL PRIMARY KEY,
    banka_kodu nvarchar(20),
    banka_adi nvarchar(100),
    logo_dosya nvarchar(100)
);
