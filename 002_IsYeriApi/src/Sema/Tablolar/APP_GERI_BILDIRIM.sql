IF OBJECT_ID(N'dbo.APP_GERI_BILDIRIM', N'U') IS NULL
CREATE TABLE dbo.APP_GERI_BILDIRIM (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_id int NOT NULL,
    kategori nvarchar(50) NOT NULL,
    baslik nvarchar(200) NOT NULL,
    icerik nvarchar(max) NOT NULL,
    durum nvarchar(20) NOT NULL,
    cihaz_meta nvarchar(max),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    son_mesaj_t datetime2(0) NOT NULL,
    kullanici_okudu_t datetime2(0),
    gelistirici_okudu_t datetime2(0),
    cozen_kullanici_id int,
    cozulme_t datetime2(0)
);
