namespace IsYeriApi.Common;

/// <summary>Yetki anahtarının geçtiği yer: saha (personel) uygulaması, müşteri portalı ya da ikisi.</summary>
public enum YetkiKapsami
{
    Saha,
    Portal,
    Ortak,
}
