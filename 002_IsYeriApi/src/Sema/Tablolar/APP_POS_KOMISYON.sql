IF OBJECT_ID(N'dbo.APP_POS_KOMISYON', N'U') IS NULL
CREATE TABLE dbo.APP_POS_KOMISYON (
    banka_kod nvarchar(25) NOT NULL PRIMARY KEY,
    banka_ad nvarchar(100),
    oran1 decimal(9,4),
    oran2 decimal(9,4),
    oran3 decimal(9,4),
    oran4 decimal(9,4),
    oran5 decimal(9,4),
    oran6 decimal(9,4),
    oran7 decimal(9,4),
    oran8 decimal(9,4),
    oran9 decimal(9,4),
    sira int,
    guncelleyen_id int,
    guncelleme_tarih datetime2(0)
);
