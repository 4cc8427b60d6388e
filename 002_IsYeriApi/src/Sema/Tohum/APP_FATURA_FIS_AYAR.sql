-- Fatura fişi yazım ayarının tek satırı; yazım kapalı başlar.
IF NOT EXISTS (SELECT 1 FROM dbo.APP_FATURA_FIS_AYAR WHERE id = 1)
    INSERT INTO dbo.APP_FATURA_FIS_AYAR (id, aktif) VALUES (1, 0);
