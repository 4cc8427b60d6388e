IF OBJECT_ID(N'dbo.APP_CEK_KARNE', N'U') IS NULL
CREATE TABLE dbo.APP_CEK_KARNE (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    firma nvarchar(30) NOT NULL,
    banka nvarchar(40) NOT NULL,
    onek nvarchar(10) NOT NULL,
    ilk_no bigint NOT NULL,
    adet int NOT NULL,
    mikro_izle bit NOT NULL,
    borclu_oneki nvarchar(30),
    aciklama nvarchar(200),
    silindi bit NOT NULL DEFAULT (0),
    olusturan_id int,
    olusturan_adi nvarchar(100)
);
