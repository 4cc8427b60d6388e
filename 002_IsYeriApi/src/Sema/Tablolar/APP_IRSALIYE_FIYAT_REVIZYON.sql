IF OBJECT_ID(N'dbo.APP_IRSALIYE_FIYAT_REVIZYON', N'U') IS NULL
CREATE TABLE dbo.APP_IRSALIYE_FIYAT_REVIZYON (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    fiyatlama_id int NOT NULL,
    revizyon_no int NOT NULL,
    aksiyon nvarchar(50) NOT NULL,
    durum nvarchar(20),
    toplam_tutar decimal(18,4),
    vade_override_gun int,
    degisen_satir int,
    kullanici_id int,
    kullanici_adi nvarchar(100),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
