IF OBJECT_ID(N'dbo.APP_CEK_KARNE_YAPRAK', N'U') IS NULL
CREATE TABLE dbo.APP_CEK_KARNE_YAPRAK (
    karne_id int NOT NULL,
    sira int NOT NULL,
    durum nvarchar(10),
    notu nvarchar(300),
    guncelleyen_adi nvarchar(100),
    guncelleme_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    PRIMARY KEY (karne_id, sira)
);
