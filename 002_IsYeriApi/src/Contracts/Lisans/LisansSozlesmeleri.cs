namespace IsYeriApi.Contracts.Lisans;

/// <summary>Lisans logosu isteği; tema isteğe bağlıdır.</summary>
public sealed record LisansLogoIstegi(string Kod, string ApiAnahtari, string? Tema = null);

/// <summary>Lisans logosu yanıtı.</summary>
/// <param name="Surum">Logonun sürümü.</param>
/// <param name="Uzanti">Dosya uzantısı.</param>
/// <param name="Veri">Görsel verisi.</param>
public sealed record LisansLogoYaniti(string Surum, string Uzanti, string Veri);

/// <summary>Etkinleştirme isteği.</summary>
public sealed record LisansEtkinlestirIstegi(string Kod);

/// <summary>Etkinleştirme yanıtı.</summary>
/// <param name="Ekranlar">Ekran kodları; verilmezse null.</param>
public sealed record LisansEtkinlestirYaniti(
    string Kod,
    string Unvan,
    string AlanAdi,
    string Bitis,
    int? KalanGun,
    string Kademe,
    IReadOnlyList<string> Moduller,
    string TunelToken,
    string ApiAnahtari,
    IReadOnlyList<string>? Ekranlar = null);

/// <summary>Önizleme yanıtı.</summary>
public sealed record LisansOnizleYaniti(
    string Kod,
    string Unvan,
    string AlanAdi,
    string Bitis);

/// <summary>Ortak hata gövdesi.</summary>
public sealed record LisansHataYaniti(string Hata, string Mesaj);
