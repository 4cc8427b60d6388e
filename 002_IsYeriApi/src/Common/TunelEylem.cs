namespace IsYeriApi.Common;

/// <summary>Tünel kurulumunda token ve mevcut servise göre yapılacak iş.</summary>
public enum TunelEylem
{
    TokenYok,
    TokenBozuk,
    YabanciServis,
    AracYok,
    Prova,
    Kur,
    YenidenKur,
}

/// <summary>Cloudflared servisi yok mu, beklenen exe'yi gösteren bizim servisimiz mi, başkasının mı.</summary>
public enum TunelServisSahibi
{
    Yok,
    Bizim,
    Yabanci,
}
