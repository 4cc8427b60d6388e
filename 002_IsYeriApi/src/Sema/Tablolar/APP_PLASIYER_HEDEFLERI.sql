IF OBJECT_ID(N'dbo.APP_PLASIYER_HEDEFLERI', N'U') IS NULL
CREATE TABLE dbo.APP_PLASIYER_HEDEFLERI (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ay int NOT NULL,
    yil int NOT NULL,
    plasiyer_kodu nvarchar(25) NOT NULL,
    nakit_kk_hedef decimal(18,2),
    cek_hedef decimal(18,2),
    senet_hedef decimal(18,2),
    UNIQUE (ay, yil, plasiyer_kodu)
);
