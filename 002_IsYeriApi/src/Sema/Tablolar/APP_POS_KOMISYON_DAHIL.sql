IF OBJECT_ID(N'dbo.APP_POS_KOMISYON_DAHIL', N'U') IS NULL
CREATE TABLE dbo.APP_POS_KOMISYON_DAHIL (
    scope_tip nvarchar(1) NOT NULL,
    scope_deger nvarchar(40) NOT NULL,
    taksitler nvarchar(100),
    configured bit NOT NULL DEFAULT (1),
    guncelleyen_id int,
    guncelleme_t datetime2(0),
    PRIMARY KEY (scope_tip, scope_deger)
);
