IF OBJECT_ID(N'dbo.APP_TAHSILAT_BAGLANTI_SARTI', N'U') IS NULL
CREATE TABLE dbo.APP_TAHSILAT_BAGLANTI_SARTI (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    makbuz_olusturan_id int NOT NULL,
    makbuz_olusturma_t datetime2(0) NOT NULL,
    cari_kod nvarchar(40),
    cha_seri nvarchar(20),
    cha_sira int,
    metin nvarchar(max) NOT NULL,
    yazan_id int,
    yazan_adi nvarchar(64),
    yazma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    guncelleyen_id int,
    guncelleyen_adi nvarchar(64),
    guncelleme_t datetime2(0),
    UNIQUE (makbuz_olusturan_id, makbuz_olusturma_t)
);
