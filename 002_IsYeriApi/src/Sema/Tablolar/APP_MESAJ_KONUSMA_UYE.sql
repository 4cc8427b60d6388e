IF OBJECT_ID(N'dbo.APP_MESAJ_KONUSMA_UYE', N'U') IS NULL
CREATE TABLE dbo.APP_MESAJ_KONUSMA_UYE (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    konusma_id bigint NOT NULL,
    kullanici_id int NOT NULL,
    rol nvarchar(20) NOT NULL,
    ayrildi_mi bit NOT NULL DEFAULT (0),
    son_okunan_mesaj_id bigint,
    katilma_tarihi datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    UNIQUE (konusma_id, kullanici_id)
);
