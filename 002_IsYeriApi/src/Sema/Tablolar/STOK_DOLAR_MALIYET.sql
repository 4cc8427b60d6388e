IF OBJECT_ID(N'dbo.STOK_DOLAR_MALIYET', N'U') IS NULL
CREATE TABLE dbo.STOK_DOLAR_MALIYET (
    stok_kodu nvarchar(25) NOT NULL PRIMARY KEY,
    dolar_maliyeti decimal(18,10) NOT NULL,
    son_giris_tarihi date NOT NULL,
    son_giris_sth_guid uniqueidentifier,
    son_giris_seri nvarchar(20),
    son_giris_sira int,
    son_giris_net_dalreza_tl decimal(18,6),
    son_giris_kur decimal(18,6),
    guncellenme_zamani datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
