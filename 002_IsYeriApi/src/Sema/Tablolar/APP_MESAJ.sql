IF OBJECT_ID(N'dbo.APP_MESAJ', N'U') IS NULL
CREATE TABLE dbo.APP_MESAJ (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    konusma_id bigint NOT NULL,
    gonderen_kullanici_id int NOT NULL,
    tip nvarchar(20) NOT NULL,
    icerik nvarchar(max),
    ek_url nvarchar(1000),
    ek_mime nvarchar(100),
    ek_boyut int,
    cevap_mesaj_id bigint,
    silindi_mi bit NOT NULL DEFAULT (0),
    olusturma_tarihi datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    duzenleme_tarihi datetime2(0)
);
