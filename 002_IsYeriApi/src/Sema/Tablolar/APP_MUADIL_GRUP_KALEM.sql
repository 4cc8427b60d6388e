IF OBJECT_ID(N'dbo.APP_MUADIL_GRUP_KALEM', N'U') IS NULL
CREATE TABLE dbo.APP_MUADIL_GRUP_KALEM (
    grup_id int NOT NULL,
    sto_kod nvarchar(25) NOT NULL,
    PRIMARY KEY (grup_id, sto_kod)
);
