IF OBJECT_ID(N'dbo.BANKA_POS_AYAR', N'U') IS NULL
CREATE TABLE dbo.BANKA_POS_AYAR (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    banka_kodu nvarchar(20) NOT NULL,
    banka_adi nvarchar(100) NOT NULL,
    altyapi nvarchar(20) NOT NULL,
    client_id nvarchar(100) NOT NULL,
    store_key_enc varbinary(max) NOT NULL,
    store_key_nonce varbinary(12) NOT NULL,
    store_key_tag varbinary(16) NOT NULL,
    api_user nvarchar(100) NOT NULL,
    api_password_enc varbinary(max) NOT NULL,
    api_password_nonce varbinary(12) NOT NULL,
    api_password_tag varbinary(16) NOT NULL,
    gateway_url nvarchar(400) NOT NULL,
    test_modu bit NOT NULL DEFAULT (0),
    max_taksit int NOT NULL DEFAULT (12),
    aktif bit NOT NULL DEFAULT (1),
    logo_url nvarchar(400),
    tek_cekim_varsayilan bit NOT NULL DEFAULT (0),
    taksit_notu nvarchar(400),
    mikro_kasa_hizkod nvarchar(25)
);
