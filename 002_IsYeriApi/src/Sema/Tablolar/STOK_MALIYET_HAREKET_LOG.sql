IF OBJECT_ID(N'dbo.STOK_MALIYET_HAREKET_LOG', N'U') IS NULL
CREATE TABLE dbo.STOK_MALIYET_HAREKET_LOG (
    sth_guid uniqueidentifier NOT NULL PRIMARY KEY,
    stok_kodu nvarchar(25) NOT NULL,
    tarih date NOT NULL,
    hareket_tipi nvarchar(20) NOT NULL,
    miktar decimal(18,4) NOT NULL,
    net_dalreza_tl decimal(18,6),
    net_satis_tl decimal(18,6),
    kur decimal(18,6),
    hesaplanan_dolar decimal(18,10),
    kilitli_dolar_sonrasi decimal(18,10),
    tl_maliyeti_aninda decimal(18,6)
);
