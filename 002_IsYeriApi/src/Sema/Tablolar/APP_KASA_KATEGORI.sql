IF OBJECT_ID(N'dbo.APP_KASA_KATEGORI', N'U') IS NULL
CREATE TABLE dbo.APP_KASA_KATEGORI (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ad nvarchar(100) NOT NULL,
    sira int NOT NULL,
    yon tinyint NOT NULL,
    aktif bit NOT NULL DEFAULT (1),
    sistem bit NOT NULL DEFAULT (0)
);
