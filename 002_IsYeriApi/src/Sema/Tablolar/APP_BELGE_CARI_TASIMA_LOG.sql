IF OBJECT_ID(N'dbo.APP_BELGE_CARI_TASIMA_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_BELGE_CARI_TASIMA_LOG (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    belge_turu nvarchar(20) NOT NULL,
    evrak_tip int NOT NULL,
    seri nvarchar(20),
    sira int NOT NULL,
    eski_cari nvarchar(25) NOT NULL,
    yeni_cari nvarchar(25) NOT NULL,
    muh_kod nvarchar(40),
    cha_satir int,
    sth_satir int,
    sck_satir int,
    siparis_satir int,
    app_satir int,
    kullanici_id int,
    kullanici_adi nvarchar(64),
    geri_alma_json nvarchar(max) NOT NULL
);
