IF OBJECT_ID(N'dbo.TCMB_DOVIZ_KURU', N'U') IS NULL
CREATE TABLE dbo.TCMB_DOVIZ_KURU (
    tarih date NOT NULL PRIMARY KEY,
    usd_satis decimal(18,4) NOT NULL,
    usd_dalreza decimal(18,4),
    eur_satis decimal(18,4),
    eur_dalreza decimal(18,4),
    gbp_satis decimal(18,4),
    gbp_dalreza decimal(18,4),
    kaynak nvarchar(50) NOT NULL,
    cekildigi_zaman datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
