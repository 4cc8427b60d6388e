IF OBJECT_ID(N'dbo.APP_GERI_BILDIRIM_MESAJ', N'U') IS NULL
CREATE TABLE dbo.APP_GERI_BILDIRIM_MESAJ (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    geri_bildirim_id bigint NOT NULL,
    gonderen_id int NOT NULL,
    gelistirici bit NOT NULL,
    icerik nvarchar(max) NOT NULL,
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
