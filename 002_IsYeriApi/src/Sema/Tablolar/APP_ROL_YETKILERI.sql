IF OBJECT_ID(N'dbo.APP_ROL_YETKILERI', N'U') IS NULL
CREATE TABLE dbo.APP_ROL_YETKILERI (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    rol nvarchar(20) NOT NULL,
    islem_anahtari nvarchar(100) NOT NULL,
    UNIQUE (rol, islem_anahtari)
);
