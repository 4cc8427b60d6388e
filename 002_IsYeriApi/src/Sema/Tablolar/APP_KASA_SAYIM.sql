IF OBJECT_ID(N'dbo.APP_KASA_SAYIM', N'U') IS NULL
CREATE TABLE dbo.APP_KASA_SAYIM (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    defter_sira bigint NOT NULL,
    tarih date NOT NULL,
    sayilan decimal(18,2) NOT NULL,
    defter_bakiye_snapshot decimal(18,2),
    notu nvarchar(500),
    kaynak nvarchar(20) NOT NULL,
    olusturan_id int,
    olusturan_adi nvarchar(100),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME()),
    silindi bit NOT NULL DEFAULT (0),
    silen_id int,
    silen_adi nvarchar(100),
    silme_t datetime2(0),
    duzelten_id int,
    duzelten_adi nvarchar(100),
    duzeltme_t datetime2(0)
);
