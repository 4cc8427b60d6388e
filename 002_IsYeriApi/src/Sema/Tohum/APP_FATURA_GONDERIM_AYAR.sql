-- e-Fatura gönderim kuyruğu ayarının tek satırı; kuyruk kapalı başlar.
IF NOT EXISTS (SELECT 1 FROM dbo.APP_FATURA_GONDERIM_AYAR WHERE id = 1)
    INSERT INTO dbo.APP_FATURA_GONDERIM_AYAR (id, aktif, duraklatildi) VALUES (1, 0, 0);
