IF OBJECT_ID(N'dbo.APP_CARI_ACMA_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_CARI_ACMA_LOG (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    istek_kimligi uniqueidentifier NOT NULL UNIQUE,
    cari_kod nvarchar(25) NOT NULL,
    cari_guid uniqueidentifier,
    unvan nvarchar(200),
    vkn_tckn nvarchar(15),
    plaka nvarchar(10),
    vdaire_kodu nvarchar(20),
    temsilci_kodu nvarchar(25),
    sirket_turu tinyint,
    kullanici_id int,
    kullanici_adi nvarchar(100),
    mikro_kullanici_no int,
    uyarilar nvarchar(max),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
