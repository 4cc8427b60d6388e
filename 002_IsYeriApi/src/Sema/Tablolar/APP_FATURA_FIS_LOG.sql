IF OBJECT_ID(N'dbo.APP_FATURA_FIS_LOG', N'U') IS NULL
CREATE TABLE dbo.APP_FATURA_FIS_LOG (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    zaman datetime2(0) NOT NULL,
    seri nvarchar(20) NOT NULL,
    sira int NOT NULL,
    cha_guid uniqueidentifier NOT NULL,
    kaynak nvarchar(30),
    kullanici_no smallint,
    sonuc nvarchar(20) NOT NULL,
    gerekce nvarchar(500),
    eski_json nvarchar(max),
    yeni_json nvarchar(max)
);
