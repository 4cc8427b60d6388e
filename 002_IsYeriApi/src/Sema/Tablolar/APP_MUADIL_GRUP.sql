IF OBJECT_ID(N'dbo.APP_MUADIL_GRUP', N'U') IS NULL
CREATE TABLE dbo.APP_MUADIL_GRUP (
    grup_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    grup_ad nvarchar(200) NOT NULL,
    birim nvarchar(20),
    aktif bit NOT NULL DEFAULT (1),
    not_aciklama nvarchar(1000)
);
