IF OBJECT_ID(N'dbo.APP_POS_BIN_ARALIK', N'U') IS NULL
CREATE TABLE dbo.APP_POS_BIN_ARALIK (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    bin_min int NOT NULL,
    bin_max int NOT NULL,
    kart_semasi nvarchar(20),
    kart_kategori nvarchar(20),
    kart_segment nvarchar(40),
    banka_eft_kod int,
    banka_ad nvarchar(100),
    marka nvarchar(60),
    kart_no_uzunluk tinyint,
    guncelleme_t datetime2(0),
    UNIQUE (bin_min, bin_max)
);
