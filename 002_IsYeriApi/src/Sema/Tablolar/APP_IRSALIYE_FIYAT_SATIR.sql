IF OBJECT_ID(N'dbo.APP_IRSALIYE_FIYAT_SATIR', N'U') IS NULL
CREATE TABLE dbo.APP_IRSALIYE_FIYAT_SATIR (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    fiyatlama_id int NOT NULL,
    sth_guid uniqueidentifier NOT NULL,
    satirno int,
    stok_kod nvarchar(25),
    birim_fiyat decimal(18,4) NOT NULL,
    isk1_yuzde decimal(9,4) NOT NULL,
    isk2_yuzde decimal(9,4) NOT NULL,
    isk3_yuzde decimal(9,4) NOT NULL,
    net_tutar decimal(18,4),
    kdv_tutar decimal(18,4),
    orij_birim_fiyat decimal(18,4),
    orij_isk1_yuzde decimal(9,4),
    orij_isk2_yuzde decimal(9,4),
    orij_isk3_yuzde decimal(9,4),
    guncelleme_t datetime2(0),
    UNIQUE (fiyatlama_id, sth_guid)
);
