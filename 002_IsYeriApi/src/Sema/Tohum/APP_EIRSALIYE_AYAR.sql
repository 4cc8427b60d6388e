-- e-İrsaliye gönderim ayarının tek satırı; gönderim kapalı başlar.
IF NOT EXISTS (SELECT 1 FROM dbo.APP_EIRSALIYE_AYAR WHERE id = 1)
    INSERT INTO dbo.APP_EIRSALIYE_AYAR (id, aktif, duraklatildi) VALUES (1, 0, 0);
