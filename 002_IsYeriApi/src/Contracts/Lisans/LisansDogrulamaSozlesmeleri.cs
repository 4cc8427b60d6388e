using System.Text.Json.Serialization;

namespace IsYeriApi.Contracts.Lisans;

/// <summary>Doğrulama isteğine eklenen makine ortamı bilgisi.</summary>
public sealed record LisansOrtamBilgisi(string AkilliUygulamaDenetimi);

/// <summary>POST lisans/dogrula isteği.</summary>
public sealed record LisansDogrulaIstegi(
    string Kod,
    string ApiAnahtari,
    string? Surum,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    LisansOrtamBilgisi? Ortam = null);

/// <summary>Sunucunun bildirim kanalı ipucu.</summary>
public sealed record LisansBildirimIpucu(string? Kanal);

/// <summary>POST lisans/dogrula yanıtı; sunucu vermediği alanları null bırakır.</summary>
public sealed record LisansDogrulaYaniti(
    string? Kademe,
    string? Mesaj,
    string? Unvan,
    string? Bitis,
    int? KalanGun,
    IReadOnlyList<string>? Moduller,
    IReadOnlyList<string>? Ekranlar,
    bool? Uygula,
    string? SonSurum,
    LisansBildirimIpucu? Bildirim,
    string? LogoSurum,
    string? LogoKoyuSurum,
    LisansGelistiriciEmri? GelistiriciHesabi);

/// <summary>POST lisans/gelistirici isteği: geliştirici hesap emrinin sonucu.</summary>
public sealed record LisansGelistiriciSonucIstegi(string Kod, string ApiAnahtari, string Emir, string? Sonuc);

/// <summary>POST lisans/gelistirici yanıtı.</summary>
public sealed record LisansGelistiriciSonucYaniti(bool Tamam);
