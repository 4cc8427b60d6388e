IF OBJECT_ID(N'dbo.APP_GERI_BILDIRIM_MESAJ', N'U') IS NULL
CREATE TABLE dbo.APP_GERI_BILDIRIM_MESAJ (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    geri_bildirim_id int NOT NULL,
    gonderen_id int,
    gonderen_adi nvarchar(100),
    icerik nvarchar(max),
    olusturma_t datetime2(0) NOT NULL DEFAULT (SYSUTCDATETIME())
);
