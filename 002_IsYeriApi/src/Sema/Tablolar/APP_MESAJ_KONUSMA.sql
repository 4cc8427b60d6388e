IF OBJECT_ID(N'dbo.APP_MESAJ_KONUSMA', N'U') IS NULL
CREATE TABLE dbo.APP_MESAJ_KONUSMA (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    tip nvarchar(20) NOT NULL,
    ad nvarchar(200),
    olusturan_kullanici_id int NOT NULL,
    olusturma_tarihi datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    son_mesaj_tarihi datetime2(0),
    durum nvarchar(20)
);
