-- Genel özet: kart ve hareket sayıları
SELECT COUNT(*) AS stok_sayisi FROM dbo.STOKLAR
GO
SELECT COUNT(*) AS cari_sayisi FROM dbo.CARI_HESAPLAR
GO
SELECT TOP (20) sth_tarih, sth_evrakno_seri, sth_evrakno_sira, sth_stok_kod, sth_miktar
FROM dbo.STOK_HAREKETLERI
ORDER BY sth_create_date DESC
