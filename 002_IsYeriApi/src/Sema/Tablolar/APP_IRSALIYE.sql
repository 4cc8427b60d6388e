IF OBJECT_ID(N'dbo.APP_IRSALIYE', N'U') IS NULL
CREATE TABLE dbo.APP_IRSALIYE (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    seri nvarchar(20) NOT NULL,
    sira int NOT NULL,
    tarih date NOT NULL,
    cari_kod nvarchar(25) NOT NULL,
    cari_unvan nvarchar(200),
    durum nvarchar(20) NOT NULL,
    olusturan_id int,
    olusturan_adi nvarchar(100),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
