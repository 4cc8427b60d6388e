IF OBJECT_ID(N'dbo.APP_POS_BIN_ARALIK', N'U') IS NULL
CREATE TABLE dbo.APP_POS_BIN_ARALIK (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    bin_bas nvarchar(8) NOT NULL,
    bin_bit nvarchar(8) NOT NULL,
    banka_kodu nvarchar(20),
    banka_adi nvarchar(100),
    kart_tipi nvarchar(20),
    kart_markasi nvarchar(20)
);
