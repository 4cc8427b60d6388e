IF OBJECT_ID(N'dbo.APP_BILDIRIM_OKUMA', N'U') IS NULL
CREATE TABLE dbo.APP_BILDIRIM_OKUMA (
    kullanici_id int NOT NULL,
    tipi nvarchar(50) NOT NULL,
    son_gorulen_t datetime2(0) NOT NULL,
    PRIMARY KEY (kullanici_id, tipi)
);
