IF OBJECT_ID(N'dbo.APP_KULLANICILAR', N'U') IS NULL
CREATE TABLE dbo.APP_KULLANICILAR (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    kullanici_adi nvarchar(50) NOT NULL UNIQUE,
    sifre_hash nvarchar(200),
    ad_soyad nvarchar(200) NOT NULL,
    temsilci_kodu nvarchar(25),
    rol nvarchar(20) NOT NULL,
    cari_kod nvarchar(25),
    srmrk_kodu nvarchar(25),
    aktif bit,
    sifre_degistirmeli bit NOT NULL DEFAULT (0),
    mikro_kullanici_no smallint,
    son_aktiflik_tarihi datetime2(0),
    presence_durum nvarchar(20),
    demo_salt_okunur bit NOT NULL DEFAULT (0),
    bk_kendi_satici_kodu nvarchar(25),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
