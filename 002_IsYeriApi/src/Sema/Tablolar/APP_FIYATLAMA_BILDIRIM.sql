IF OBJECT_ID(N'dbo.APP_FIYATLAMA_BILDIRIM', N'U') IS NULL
CREATE TABLE dbo.APP_FIYATLAMA_BILDIRIM (
    kullanici_id int NOT NULL PRIMARY KEY,
    son_sayi int NOT NULL,
    son_gonderim_t datetime2(0),
    son_hatirlatma_gun date
);
