IF OBJECT_ID(N'dbo.APP_POS_BIN', N'U') IS NULL
CREATE TABLE dbo.APP_POS_BIN (
    bin nvarchar(8) NOT NULL PRIMARY KEY,
    banka_kodu nvarchar(20),
    banka_adi nvarchar(100),
    kart_tipi nvarchar(20),
    kart_kategori nvarchar(20),
    logo_dosya nvarchar(100)
);
