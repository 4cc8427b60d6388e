IF OBJECT_ID(N'dbo.APP_POS_BANKA_EFT', N'U') IS NULL
CREATE TABLE dbo.APP_POS_BANKA_EFT (
    banka_kodu nvarchar(20) NOT NULL PRIMARY KEY,
    eft_kodu nvarchar(10),
    banka_adi nvarchar(100)
);
